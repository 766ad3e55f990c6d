using HealthyPlusCore.Enums;

namespace HealthyPlusModel.OperationRecordSection
{
    /// <summary>
    /// A follow-up message to send to the patient after a treatment.
    /// </summary>
    public class OperationRecordScheduledMessage : BasicClinicUserTable
    {
        public int OperationRecordScheduledMessageId { get; set; }
        public int OperationRecordId { get; set; }
        public OperationRecordScheduledMessageStatusEnum Status { get; set; }
    }
}
