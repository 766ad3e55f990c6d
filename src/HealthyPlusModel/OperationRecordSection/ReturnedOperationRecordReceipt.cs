namespace HealthyPlusModel.OperationRecordSection
{
    public class ReturnedOperationRecordReceipt : BasicClinicUserTable
    {
        public int ReturnedOperationRecordReceiptId { get; set; }
        public DateTime TransactionDate { get; set; }
    }
}
