namespace HealthyPlusModel.MedicalStaffSection
{
    /// <summary>
    /// Money the clinic owes a doctor (In, e.g. the share of a treatment record) or pays out (Out,
    /// mirrored in the cash book by ClinicMoneyTransactionId).
    /// </summary>
    public class DoctorMoneyTransaction : BasicClinicUserTable
    {
        public int DoctorMoneyTransactionId { get; set; }
        public DateTime TransactionDate { get; set; }
        public int? DoctorId { get; set; }
        public float In { get; set; }
        public float Out { get; set; }
        public int ClinicBranchId { get; set; }
        public int? ClinicLockerId { get; set; }
        public int? ClinicMoneyTransactionId { get; set; }
        public int? OperationRecordId { get; set; }
        public string? Notes { get; set; }
    }
}
