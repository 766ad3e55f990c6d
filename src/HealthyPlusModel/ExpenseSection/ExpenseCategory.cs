namespace HealthyPlusModel.ExpenseSection
{
    /// <summary>
    /// An expense category; categories form a tree through ParentId.
    /// </summary>
    public class ExpenseCategory : BasicClinicUserTable
    {
        public int ExpenseCategoryId { get; set; }
        public string Name { get; set; } = "";
        public int? ParentId { get; set; }
        public ICollection<ExpenseCategory> Children { get; set; } = new List<ExpenseCategory>();
    }
}
