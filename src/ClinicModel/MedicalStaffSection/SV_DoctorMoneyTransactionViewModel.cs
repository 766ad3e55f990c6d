/*
 * Read-only doctor money row, mapped one way from SV_DoctorMoneyTransaction. Unlike
 * DoctorMoneyTransactionViewModel it has a non-null Code and adds the linked operation record's
 * note.
 */
namespace ClinicModel.MedicalStaffSection
{
    public class SV_DoctorMoneyTransactionViewModel
    {
        public int DoctorMoneyTransactionId { get; set; }
        public int Code { get; set; }
        public int? DoctorId { get; set; }
        public int ClinicBranchId { get; set; }
        public int? ClinicLockerId { get; set; }
        public DateTime TransactionDate { get; set; }
        public float In { get; set; }
        public float Out { get; set; }
        public string? Notes { get; set; }
        public int? OperationRecordId { get; set; }
        public string? OperationRecordNote { get; set; }
    }
}
