using HealthyPlusModel.OperationSection;

namespace HealthyPlusModel.OperationRecordSection
{
    /// <summary>
    /// A follow-up message sent DaysAfter days after a treatment, for one operation or for every
    /// operation of a category.
    /// </summary>
    public class OperationFollowUpMessageTemplate : BasicClinicUserTable
    {
        public int OperationFollowUpMessageTemplateId { get; set; }
        public int? OperationId { get; set; }
        public Operation? Operation { get; set; }
        public int? OperationCategoryId { get; set; }
        public OperationCategory? OperationCategory { get; set; }
        public int DaysAfter { get; set; }
        public string MessageBody { get; set; } = "";
        public string? Name { get; set; }
        public bool IsActive { get; set; }
    }
}
