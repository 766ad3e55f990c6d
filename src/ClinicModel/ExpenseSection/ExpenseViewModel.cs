/*
 * One expense, mapped both ways to its entity. It holds the date, title, amount and optional
 * category, plus the branch, locker and clinic money transaction it is tied to.
 */
using HealthyPlusCore.Interface;

namespace ClinicModel.ExpenseSection
{
    public class ExpenseViewModel : ICodeInterface
    {
        public int? ExpenseId { get; set; }
        public int? Code { get; set; }
        public DateTime TransactionDate { get; set; }
        public string? Title { get; set; }
        public float Money { get; set; }
        public int? ExpenseCategoryId { get; set; }
        public int ClinicBranchId { get; set; }
        public int ClinicLockerId { get; set; }
        public int ClinicMoneyTransactionId { get; set; }
    }
}
