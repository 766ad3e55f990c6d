namespace ClinicModel.PatientSection.PatientBundleSection
{
    /// <summary>
    /// One bundle item in a settlement preview, priced at the operation's normal cost.
    /// </summary>
    public class PatientBundleSettlementItemModel
    {
        public int BundleItemId { get; set; }
        public string OperationName { get; set; } = "";
        public float NormalOperationCost { get; set; }
        public double Consuming { get; set; }
        public double Transfer { get; set; }
        public float NormalConsumedCost { get; set; }
    }
}
