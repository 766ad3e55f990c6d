using HealthyPlusCore.Enums;

namespace ClinicModel.OperationRecordSection
{
    /// <summary>
    /// A follow-up message to schedule DaysAfter days after the treatment; {1} patient, {2}
    /// operation, {3} doctor and {4} date are filled in. It can be kept as a template too.
    /// </summary>
    public class ScheduleOperationFollowUpMessageModel
    {
        public int OperationRecordId { get; set; }
        public int DaysAfter { get; set; }
        public string Message { get; set; } = "";
        public HealthyPlusPostTypeEnum? PostType { get; set; }
        public int? OperationFollowUpMessageTemplateId { get; set; }
        public bool SaveAsTemplate { get; set; }
        public string? SaveAsTemplateScope { get; set; }
        public string? TemplateName { get; set; }
    }
}
