/*
 * One drug row of an operation: the drug, its unit, a count that may be fractional, and an active
 * flag.
 */
namespace HealthyPlusCore.Models.OperationSection
{
    public class OperationDrugViewModel
    {
        public int? OperationDrugId { get; set; }
        public int DrugId { get; set; }
        public int DrugUnitId { get; set; }
        public float Count { get; set; }
        public bool IsActive { get; set; }
    }
}
