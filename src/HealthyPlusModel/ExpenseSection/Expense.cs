namespace HealthyPlusModel.ExpenseSection
{
    public class Expense : BasicClinicUserTable
    {
        public int ExpenseId { get; set; }
        public DateTime TransactionDate { get; set; }
    }
}
