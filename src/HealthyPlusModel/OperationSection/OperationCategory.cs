/*
 * Holds a named category of operations that can sit under a parent category through ParentId, with
 * Children holding the categories below it.
 */
namespace HealthyPlusModel.OperationSection
{
    public class OperationCategory : BasicClinicUserTable
    {
        public int OperationCategoryId { get; set; }
        public string Name { get; set; } = "";
        public int? ParentId { get; set; }
        public ICollection<OperationCategory> Children { get; set; } = new List<OperationCategory>();
        public string? BookingInstructions { get; set; }
    }
}
