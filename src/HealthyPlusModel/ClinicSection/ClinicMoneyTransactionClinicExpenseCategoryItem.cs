/*
 * Links one cash book entry to one expense category item and records the price and total of that
 * line, both as float like the entry's In and Out amounts.
 */
namespace HealthyPlusModel.ClinicSection
{
    /// <summary>
    /// An expense category item paid by a cash book entry.
    /// </summary>
    public class ClinicMoneyTransactionClinicExpenseCategoryItem
    {
        public int ClinicMoneyTransactionClinicExpenseCategoryItemId { get; set; }
        public int ClinicMoneyTransactionId { get; set; }
        public ClinicMoneyTransaction ClinicMoneyTransaction { get; set; } = null!;
        public int ClinicExpenseCategoryItemId { get; set; }
        public ClinicExpenseCategoryItem ClinicExpenseCategoryItem { get; set; } = null!;
        public float Price { get; set; }
        public float TotalPrice { get; set; }
    }
}
