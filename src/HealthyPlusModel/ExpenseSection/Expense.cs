/*
 * An expense of a clinic: a Money amount taken from one locker of one branch on TransactionDate,
 * with an optional title and category, the id of the paying cash book row, and the Created and
 * Modified clinic users.
 */
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.ClinicUserSection;

namespace HealthyPlusModel.ExpenseSection
{
    public class Expense : BasicClinicUserTable
    {
        public int ExpenseId { get; set; }
        public DateTime TransactionDate { get; set; }
        public string? Title { get; set; }
        public float Money { get; set; }
        /// <summary>
        /// A null ExpenseCategoryId leaves the expense with no category.
        /// </summary>
        public int? ExpenseCategoryId { get; set; }
        public ExpenseCategory? ExpenseCategory { get; set; }
        public int ClinicBranchId { get; set; }
        public ClinicBranch ClinicBranch { get; set; } = null!;
        public int ClinicLockerId { get; set; }
        public ClinicLocker ClinicLocker { get; set; } = null!;
        /// <summary>The cash book withdrawal that paid this expense.</summary>
        public int ClinicMoneyTransactionId { get; set; }
        public ClinicUser? Created { get; set; }
        public ClinicUser? Modified { get; set; }
    }
}
