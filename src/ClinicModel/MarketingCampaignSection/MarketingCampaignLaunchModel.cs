/*
 * Input for starting a campaign: the title and message, the audience type with an optional filter,
 * a minimum and maximum delay in seconds between sends, and the ids of the senders to use.
 */
using HealthyPlusCore.Enums;

namespace ClinicModel.MarketingCampaignSection
{
    public class MarketingCampaignLaunchModel
    {
        public string? Title { get; set; }
        public string? MessageBody { get; set; }
        public MarketingCampaignAudienceTypeEnum AudienceType { get; set; }
        public MarketingCampaignAudienceFilter? AudienceFilter { get; set; }
        public int DelayMinSeconds { get; set; }
        public int DelayMaxSeconds { get; set; }
        public List<int>? SenderIds { get; set; }
    }
}
