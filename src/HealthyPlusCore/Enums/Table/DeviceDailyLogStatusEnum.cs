namespace HealthyPlusCore.Enums.Table
{
    /// <summary>
    /// Numbering starts at 1, so the default 0 is no member.
    /// </summary>
    public enum DeviceDailyLogStatusEnum
    {
        NotEntered = 1,
        Incomplete,
        PendingReview,
        Resolved,
        Approved,
        Waived,
    }
}
