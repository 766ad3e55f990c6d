/*
 * One recipient message of a campaign. It shows the patient, the mobile number and the sender
 * name, the send status, the scheduled send time, the sent time when there is one, and the last
 * error text.
 */
using HealthyPlusCore.Enums;

namespace ClinicModel.MarketingCampaignSection
{
    public class MarketingCampaignMessageViewModel
    {
        public int MarketingCampaignMessageId { get; set; }
        public int PatientId { get; set; }
        public int? Code { get; set; }
        public string? PatientName { get; set; }
        public string? Mobile { get; set; }
        public string? SenderName { get; set; }
        public MarketingCampaignMessageStatusEnum Status { get; set; }
        public DateTime ScheduledSendAtUtc { get; set; }
        public DateTime? SentAtUtc { get; set; }
        public string? LastError { get; set; }
    }
}
