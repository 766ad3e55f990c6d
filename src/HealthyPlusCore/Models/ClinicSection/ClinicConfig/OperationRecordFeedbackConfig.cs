using HealthyPlusCore.Enums;

namespace HealthyPlusCore.Models.ClinicSection.ClinicConfig
{
    /// <summary>
    /// The clinic's settings for messages to patients after a treatment
    /// (ClinicConfigTypeEnum.OperationRecordFeedback): the channel, the culture dates are written
    /// in, and the SMM Control sender they go from.
    /// </summary>
    public class OperationRecordFeedbackConfig
    {
        /// <summary>The channel of the clinic's treatment messages.</summary>
        public HealthyPlusPostTypeEnum? By { get; set; }
        /// <summary>The channel of scheduled follow-ups; none: By.</summary>
        public HealthyPlusPostTypeEnum? ScheduledFollowUpBy { get; set; }
        /// <summary>None: ar-EG.</summary>
        public string? CultureInfo { get; set; }
        /// <summary>The message sent to the patient when a treatment is recorded; none: no message.</summary>
        public string? FeedBackMessage { get; set; }
        public string? SMMControlAccessToken { get; set; }
        public string? SMMControlInstanceId { get; set; }
    }
}
