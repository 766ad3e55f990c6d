/*
 * One entry in a campaign's history: the action taken, optional notes, and when it was recorded.
 */
using HealthyPlusCore.Enums;

namespace ClinicModel.MarketingCampaignSection
{
    public class MarketingCampaignLogViewModel
    {
        public int MarketingCampaignLogId { get; set; }
        public MarketingCampaignLogActionEnum Action { get; set; }
        public string? Notes { get; set; }
        public DateTime CreatedDate { get; set; }
    }
}
