using HealthyPlusCore.Enums;

namespace ClinicModel.ClinicSection
{
    /// <summary>
    /// Filters of the profit and loss report; no branch or locker list means all of the user's,
    /// no expense category list means the clinic's saved choice.
    /// </summary>
    public class ProfitLossReportSearchModel
    {
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        public List<int>? ClinicBranchList { get; set; }
        public List<int>? ClinicLockerList { get; set; }
        public List<int>? ExpenseCategoryList { get; set; }
        public bool SaveExpenseCategoryList { get; set; }
        public ProfitLossComparisonTypeEnum ComparisonType { get; set; }
        public DateTime? CompareDateFrom { get; set; }
        public DateTime? CompareDateTo { get; set; }
        public ProfitLossGroupByEnum GroupBy { get; set; }
        public ProfitLossLineItemEnum? LineItem { get; set; }
        public int? ExpenseCategoryId { get; set; }
        public int Skip { get; set; }
        public int Take { get; set; }
    }
}
