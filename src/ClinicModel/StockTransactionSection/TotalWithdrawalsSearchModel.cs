namespace ClinicModel.StockTransactionSection
{
    /// <summary>
    /// Filters of the withdrawn item lines; no store list means all of the user's stores.
    /// </summary>
    public class TotalWithdrawalsSearchModel
    {
        public int Skip { get; set; }
        public int Take { get; set; }
        public List<int>? ClinicStockList { get; set; }
        public List<int>? ClassificationList { get; set; }
        public DateTime? OutcomingDateFrom { get; set; }
        public DateTime? OutcomingDateTo { get; set; }
    }
}
