/*
 * Carries an operation category with an optional id and code, its name, an optional parent
 * category and booking instructions.
 */
using HealthyPlusCore.Interface;

namespace HealthyPlusCore.Models.OperationSection
{
    public class OperationCategoryViewModel : ICodeInterface
    {
        public int? OperationCategoryId { get; set; }
        public int? Code { get; set; }
        public string Name { get; set; } = "";
        public int? ParentId { get; set; }
        public string? BookingInstructions { get; set; }
    }
}
