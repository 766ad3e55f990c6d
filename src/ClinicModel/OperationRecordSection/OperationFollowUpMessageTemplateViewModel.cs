/*
 * Carries one follow-up message template tied to an operation or an operation category. It holds
 * the message body, the delay in days and an active flag.
 */
namespace ClinicModel.OperationRecordSection
{
    /// <summary>
    /// Scope is "operation" (for OperationId) or "category" (for OperationCategoryId).
    /// </summary>
    public class OperationFollowUpMessageTemplateViewModel
    {
        public int? OperationFollowUpMessageTemplateId { get; set; }
        public string? Scope { get; set; }
        public int? OperationId { get; set; }
        public string? OperationName { get; set; }
        public int? OperationCategoryId { get; set; }
        public string? OperationCategoryName { get; set; }
        /// <summary>
        /// DaysAfter is a plain int, so it always has a value and is zero unless set.
        /// </summary>
        public int DaysAfter { get; set; }
        public string MessageBody { get; set; } = "";
        public string? Name { get; set; }
        public bool IsActive { get; set; }
    }
}
