namespace ClinicModel.StockTransactionSection
{
    /// <summary>
    /// Filters of the stock withdrawal search; no store list means all of the user's stores.
    /// </summary>
    public class StockOutcomingSearchModel
    {
        public int Skip { get; set; }
        public int Take { get; set; }
        public string? Notes { get; set; }
        public int? Code { get; set; }
        public List<int>? ClinicStockList { get; set; }
        public List<int>? StockDocumentClassificationList { get; set; }
        public DateTime? OutcomingDateFrom { get; set; }
        public DateTime? OutcomingDateTo { get; set; }
    }
}
