namespace HealthyPlusCore.Enums
{
    public enum OperationRecordScheduledMessageStatusEnum
    {
        Pending = 1,
        Sent = 2,
        Failed = 3,
        Cancelled = 4
    }
}
