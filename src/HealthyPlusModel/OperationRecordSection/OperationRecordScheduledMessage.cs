using HealthyPlusCore.Enums;

namespace HealthyPlusModel.OperationRecordSection
{
    /// <summary>
    /// A follow-up message to the patient of a treatment record, with when it is due and how
    /// sending went.
    /// </summary>
    public class OperationRecordScheduledMessage : BasicClinicUserTable
    {
        public int OperationRecordScheduledMessageId { get; set; }
        public int ClinicBranchId { get; set; }
        public int OperationRecordId { get; set; }
        public int PatientId { get; set; }
        public string Mobile { get; set; } = "";
        public string MessageBody { get; set; } = "";
        public HealthyPlusPostTypeEnum PostType { get; set; }
        public DateTime ScheduledSendAtUtc { get; set; }
        public OperationRecordScheduledMessageStatusEnum Status { get; set; }
        public DateTime? SentAtUtc { get; set; }
        public string? LastError { get; set; }
    }
}
