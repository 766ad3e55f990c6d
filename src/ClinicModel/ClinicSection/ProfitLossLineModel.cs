/*
 * One line of a profit and loss section: key, title and amount, flags for deduction and expense,
 * and the expense category on category lines.
 */
using HealthyPlusCore.Enums;

namespace ClinicModel.ClinicSection
{
    public class ProfitLossLineModel
    {
        public ProfitLossLineItemEnum LineItem { get; set; }
        public string Key { get; set; } = "";
        public string Title { get; set; } = "";
        public int? ExpenseCategoryId { get; set; }
        public int? ExpenseCategoryCode { get; set; }
        public float Amount { get; set; }
        public bool IsDeduction { get; set; }
        public bool IsExpense { get; set; }
    }
}
