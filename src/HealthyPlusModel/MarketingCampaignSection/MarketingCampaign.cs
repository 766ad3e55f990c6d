/*
 * Holds one messaging campaign: its title and text, who it targets, the delay range between sends,
 * its status and launch and finish times in UTC, its recipient total and the senders chosen for
 * it.
 */
using HealthyPlusCore.Enums;
using HealthyPlusModel.ClinicUserSection;

namespace HealthyPlusModel.MarketingCampaignSection
{
    public class MarketingCampaign : BasicClinicUserTable
    {
        public int MarketingCampaignId { get; set; }
        public string Title { get; set; } = "";
        public string MessageBody { get; set; } = "";
        public MarketingCampaignAudienceTypeEnum AudienceType { get; set; }
        /// <summary>
        /// Optional JSON that narrows the audience set by AudienceType.
        /// </summary>
        public string? AudienceFilterJson { get; set; }
        public int DelayMinSeconds { get; set; }
        public int DelayMaxSeconds { get; set; }
        public MarketingCampaignStatusEnum Status { get; set; }
        public int TotalRecipients { get; set; }
        public DateTime? LaunchedAtUtc { get; set; }
        public DateTime? CompletedAtUtc { get; set; }

        public ClinicUser? Created { get; set; }
        public List<MarketingCampaignSender> MarketingCampaignSender { get; set; } = new();
    }
}
