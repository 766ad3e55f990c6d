namespace HealthyPlusModel.PatientSection
{
    public class PatientMoneyTransaction : BasicClinicUserTable
    {
        public int PatientMoneyTransactionId { get; set; }
        public DateTime TransactionDate { get; set; }
        public int PatientId { get; set; }
        public float PayCash { get; set; }
        public float PayVisa { get; set; }
        public int ClinicBranchId { get; set; }
        public string? Notes { get; set; }
        /// <summary>Set when the payment came from a company paying for its patients.</summary>
        public int? CompanyMoneyTransactionId { get; set; }
    }
}
