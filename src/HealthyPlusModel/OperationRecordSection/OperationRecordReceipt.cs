namespace HealthyPlusModel.OperationRecordSection
{
    public class OperationRecordReceipt
    {
        public int OperationRecordReceiptId { get; set; }
    }
}
