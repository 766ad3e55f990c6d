/*
 * An item of a clinic expense category, linked through ClinicExpenseCategoryId; NumberOfItem may
 * be null.
 */
namespace HealthyPlusModel.ClinicSection
{
    public class ClinicExpenseCategoryItem
    {
        public int ClinicExpenseCategoryItemId { get; set; }
        public int ClinicExpenseCategoryId { get; set; }
        public string Name { get; set; } = "";
        public int? NumberOfItem { get; set; }
    }
}
