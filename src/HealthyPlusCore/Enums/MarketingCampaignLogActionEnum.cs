namespace HealthyPlusCore.Enums
{
    /// <summary>
    /// Numbering starts at 1, so the default 0 is no member.
    /// </summary>
    public enum MarketingCampaignLogActionEnum
    {
        Created = 1,
        Launched,
        Paused,
        Resumed,
        Cancelled,
        Completed,
    }
}
