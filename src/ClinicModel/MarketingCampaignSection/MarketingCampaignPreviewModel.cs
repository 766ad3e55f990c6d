/*
 * Audience type and optional filter used to preview who a campaign would reach.
 */
using HealthyPlusCore.Enums;

namespace ClinicModel.MarketingCampaignSection
{
    public class MarketingCampaignPreviewModel
    {
        public MarketingCampaignAudienceTypeEnum AudienceType { get; set; }
        public MarketingCampaignAudienceFilter? AudienceFilter { get; set; }
    }
}
