namespace HealthyPlusModel.OperationRecordSection
{
    /// <summary>
    /// A payment made against a treatment (operation record).
    /// </summary>
    public class OperationRecordReceipt : BasicClinicUserTable
    {
        public int OperationRecordReceiptId { get; set; }
        public int OperationRecordId { get; set; }
        public OperationRecord OperationRecord { get; set; } = null!;
        public float Paid { get; set; }
        public int? PatientMoneyTransactionId { get; set; }
        /// <summary>Set when the payment came from a company paying for its patients.</summary>
        public int? CompanyMoneyTransactionId { get; set; }
        /// <summary>Set when the payment was taken from the patient's money package.</summary>
        public int? PatientMoneyPackageId { get; set; }
        /// <summary>Set when the payment is for a patient bundle.</summary>
        public int? PatientBundleId { get; set; }
    }
}
