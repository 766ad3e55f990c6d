namespace ClinicModel.ExpenseSection
{
    /// <summary>
    /// Filters of the expense search and export; empty branch and locker lists mean all of the
    /// user's, a category also matches its sub-categories.
    /// </summary>
    public class ExpenseSearchModel
    {
        public int Skip { get; set; }
        public int Take { get; set; }
        public string? Title { get; set; }
        public List<int>? ClinicBranchList { get; set; }
        public List<int>? ClinicLockerList { get; set; }
        public DateTime? OperationDateFrom { get; set; }
        public DateTime? OperationDateTo { get; set; }
        public List<int>? ExpenseCategoryList { get; set; }
    }
}
