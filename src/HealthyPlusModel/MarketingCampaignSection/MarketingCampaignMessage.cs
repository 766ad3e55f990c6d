/*
 * Stores one recipient's message in a campaign: the patient, their mobile, the sender number it
 * goes out from, when it is due in UTC, and the outcome of sending.
 */
using HealthyPlusCore.Enums;

namespace HealthyPlusModel.MarketingCampaignSection
{
    /// <summary>
    /// One recipient of a campaign, with when it is due and how sending went.
    /// </summary>
    public class MarketingCampaignMessage : BasicClinicUserTable
    {
        public int MarketingCampaignMessageId { get; set; }
        public int MarketingCampaignId { get; set; }
        public int PatientId { get; set; }
        public string? PatientName { get; set; }
        public string Mobile { get; set; } = "";
        public int ClinicSmmSenderId { get; set; }
        public DateTime ScheduledSendAtUtc { get; set; }
        public DateTime? SentAtUtc { get; set; }
        public MarketingCampaignMessageStatusEnum Status { get; set; }
        /// <summary>
        /// Text of the last error recorded for this message, if any.
        /// </summary>
        public string? LastError { get; set; }

        /// <summary>
        /// null! only silences nullable warnings, so this navigation must be loaded or set before
        /// use.
        /// </summary>
        public MarketingCampaign MarketingCampaign { get; set; } = null!;
        public ClinicSmmSender ClinicSmmSender { get; set; } = null!;
    }
}
