/*
 * Holds one message queued for an operation record: its body, how it is posted, when it is due and
 * its send status. It also keeps the time it went out and the last error.
 */
using HealthyPlusCore.Enums;

namespace ClinicModel.OperationRecordSection
{
    public class OperationRecordScheduledMessageViewModel
    {
        public int OperationRecordScheduledMessageId { get; set; }
        public int OperationRecordId { get; set; }
        public string MessageBody { get; set; } = "";
        public HealthyPlusPostTypeEnum PostType { get; set; }
        public DateTime ScheduledSendAtUtc { get; set; }
        public OperationRecordScheduledMessageStatusEnum Status { get; set; }
        /// <summary>
        /// SentAtUtc and LastError are nullable, so a message can exist without either being set.
        /// </summary>
        public DateTime? SentAtUtc { get; set; }
        public string? LastError { get; set; }
    }
}
