using HealthyPlusCore.Enums;

namespace ClinicModel.MarketingCampaignSection
{
    public class MarketingCampaignMessageSearchModel
    {
        public int MarketingCampaignId { get; set; }
        public MarketingCampaignMessageStatusEnum? Status { get; set; }
        /// <summary>
        /// Matched against the patient name, the mobile and the message code.
        /// </summary>
        public string? Term { get; set; }
        public int Skip { get; set; }
        public int Take { get; set; }
    }
}
