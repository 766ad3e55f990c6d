namespace ClinicModel.PatientSection.PatientBundleSection
{
    /// <summary>
    /// What cancelling a patient bundle would settle: what was paid, what was used, and what can be paid back.
    /// </summary>
    public class PatientBundleSettlementPreviewModel
    {
        public int PatientBundleId { get; set; }
        public float TotalPaid { get; set; }
        public float TotalPaidCash { get; set; }
        public float TotalPaidVisa { get; set; }
        public float TotalPaidPackage { get; set; }
        public float TotalAlreadyReturned { get; set; }
        public float TotalConsuming { get; set; }
        public float TotalTransfer { get; set; }
        public float NormalConsumedCost { get; set; }
        public float SuggestedRefund { get; set; }
        public float AmountOwed { get; set; }
        public float MaxCashRefund { get; set; }
        public float MaxVisaRefund { get; set; }
        public bool IsFullyUnused { get; set; }
        public List<PatientBundleSettlementItemModel> Items { get; set; } = new();
    }
}
