namespace HealthyPlusCore.Enums
{
    /// <summary>
    /// Numbering starts at 1, so the default 0 is no member.
    /// </summary>
    public enum OperationRecordScheduledMessageStatusEnum
    {
        Pending = 1,
        Sent,
        Failed,
        Cancelled,
    }
}
