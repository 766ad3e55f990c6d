/*
 * A campaign as listed or shown: its message, audience settings, delay range and status, with
 * per-status message counts and launch, completion and creation times.
 */
using HealthyPlusCore.Enums;

namespace ClinicModel.MarketingCampaignSection
{
    public class MarketingCampaignViewModel
    {
        public int MarketingCampaignId { get; set; }
        public string? Title { get; set; }
        public string? MessageBody { get; set; }
        public MarketingCampaignAudienceTypeEnum AudienceType { get; set; }
        public MarketingCampaignAudienceFilter? AudienceFilter { get; set; }
        public int DelayMinSeconds { get; set; }
        public int DelayMaxSeconds { get; set; }
        public MarketingCampaignStatusEnum Status { get; set; }
        /// <summary>
        /// TotalRecipients and the sent, failed, pending and cancelled counts are separate fields,
        /// so each can be read without loading the messages.
        /// </summary>
        public int TotalRecipients { get; set; }
        public int SentCount { get; set; }
        public int FailedCount { get; set; }
        public int PendingCount { get; set; }
        public int CancelledCount { get; set; }
        public DateTime? LaunchedAtUtc { get; set; }
        public DateTime? CompletedAtUtc { get; set; }
        public DateTime CreatedDate { get; set; }
        public string? CreatedName { get; set; }
        /// <summary>
        /// SenderIds holds only the chosen sender ids; Senders holds the full sender rows for
        /// display.
        /// </summary>
        public List<int>? SenderIds { get; set; }
        public List<ClinicSmmSenderViewModel>? Senders { get; set; }
    }
}
