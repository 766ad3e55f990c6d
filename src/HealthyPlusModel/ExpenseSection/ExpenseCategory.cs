namespace HealthyPlusModel.ExpenseSection
{
    /// <summary>
    /// An expense category.
    /// </summary>
    public class ExpenseCategory : BasicClinicUserTable
    {
        public int ExpenseCategoryId { get; set; }
        public string Name { get; set; } = "";
    }
}
