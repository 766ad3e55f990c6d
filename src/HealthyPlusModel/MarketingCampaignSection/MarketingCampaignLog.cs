/*
 * Records one action taken on a campaign, with optional notes.
 */
using HealthyPlusCore.Enums;

namespace HealthyPlusModel.MarketingCampaignSection
{
    public class MarketingCampaignLog
    {
        public int MarketingCampaignLogId { get; set; }
        public int MarketingCampaignId { get; set; }
        public int ClinicId { get; set; }
        public MarketingCampaignLogActionEnum Action { get; set; }
        public string? Notes { get; set; }
        /// <summary>
        /// Kept as its own fields, because this class does not derive from the shared clinic-user
        /// base.
        /// </summary>
        public string CreatedId { get; set; } = "";
        public DateTime CreatedDate { get; set; }
    }
}
