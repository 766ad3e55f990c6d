namespace HealthyPlusModel.OperationRecordSection
{
    public class OperationRecordReceipt
    {
        public int OperationRecordReceiptId { get; set; }
        public int OperationRecordId { get; set; }
        public float Paid { get; set; }
    }
}
