/*
 * A named clinic expense category, holding only its id and name.
 */
namespace HealthyPlusModel.ClinicSection
{
    public class ClinicExpenseCategory
    {
        public int ClinicExpenseCategoryId { get; set; }
        public string ClinicExpenseCategoryName { get; set; } = "";
    }
}
