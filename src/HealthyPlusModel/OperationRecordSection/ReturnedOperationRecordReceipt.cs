/*
 * Records money returned against an earlier treatment receipt, linking it to the record, the
 * patient's money transaction, the branch and locker, and the clinic money transaction.
 */
namespace HealthyPlusModel.OperationRecordSection
{
    public class ReturnedOperationRecordReceipt : BasicClinicUserTable
    {
        public int ReturnedOperationRecordReceiptId { get; set; }
        public DateTime TransactionDate { get; set; }
        public int OperationRecordReceiptId { get; set; }
        public int OperationRecordId { get; set; }
        public int PatientMoneyTransactionId { get; set; }
        public int ClinicBranchId { get; set; }
        public int ClinicLockerId { get; set; }
        public float Money { get; set; }
        public string? Notes { get; set; }
        public int ClinicMoneyTransactionId { get; set; }
    }
}
