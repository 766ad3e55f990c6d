namespace HealthyPlusModel.OperationRecordSection
{
    /// <summary>
    /// A reason the clinic gives for a discount on a treatment record.
    /// </summary>
    public class OperationRecordDiscountReason : BasicClinicUserTable
    {
        public int OperationRecordDiscountReasonId { get; set; }
        public string Name { get; set; } = "";
    }
}
