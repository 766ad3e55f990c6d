namespace HealthyPlusModel.MarketingCampaignSection
{
    /// <summary>
    /// A sender chosen for a campaign.
    /// </summary>
    public class MarketingCampaignSender
    {
        public int MarketingCampaignSenderId { get; set; }
        public int MarketingCampaignId { get; set; }
        public int ClinicSmmSenderId { get; set; }

        public ClinicSmmSender ClinicSmmSender { get; set; } = null!;
    }
}
