/*
 * Campaign list filters by title and optional status, paged with Skip and Take.
 */
using HealthyPlusCore.Enums;

namespace ClinicModel.MarketingCampaignSection
{
    public class MarketingCampaignSearchModel
    {
        public string? Title { get; set; }
        public MarketingCampaignStatusEnum? Status { get; set; }
        public int Skip { get; set; }
        public int Take { get; set; }
    }
}
