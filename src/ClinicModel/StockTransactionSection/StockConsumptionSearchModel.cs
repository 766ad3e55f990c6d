namespace ClinicModel.StockTransactionSection
{
    /// <summary>
    /// Filters of the stock consumption report; no branch list means all of the user's branches,
    /// a category also matches its sub-categories.
    /// </summary>
    public class StockConsumptionSearchModel
    {
        public int Skip { get; set; }
        public int Take { get; set; }
        public List<int>? ClinicBranchList { get; set; }
        public List<int>? OperationCategoryList { get; set; }
        public List<int>? DrugList { get; set; }
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
    }
}
