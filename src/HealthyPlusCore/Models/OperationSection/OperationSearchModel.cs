/*
 * Filters the operation search by name, code, category and active state, and pages it 20 rows at a
 * time by default.
 */
namespace HealthyPlusCore.Models.OperationSection
{
    public class OperationSearchModel
    {
        public string? Name { get; set; }
        public int? Code { get; set; }
        public int? OperationCategoryId { get; set; }
        public bool? IsActive { get; set; }
        public int Skip { get; set; }
        public int Take { get; set; } = 20;
    }
}
