/*
 * Expense category, mapped both ways to its entity; a nullable ParentId places a category under
 * another one.
 */
using HealthyPlusCore.Interface;

namespace ClinicModel.ExpenseSection
{
    public class ExpenseCategoryViewModel : ICodeInterface
    {
        public int ExpenseCategoryId { get; set; }
        public int? Code { get; set; }
        public string Name { get; set; } = "";
        public int? ParentId { get; set; }
    }
}
