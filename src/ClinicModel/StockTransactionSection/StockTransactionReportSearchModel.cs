namespace ClinicModel.StockTransactionSection
{
    /// <summary>
    /// Filters of the stock reports: no store list means every store of the clinic; stock on hand
    /// counts up to DateTo, the movement log runs from DateFrom to DateTo.
    /// </summary>
    public class StockTransactionReportSearchModel
    {
        public int Skip { get; set; }
        public int Take { get; set; }
        public List<int>? ClinicStockList { get; set; }
        public int? DrugId { get; set; }
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
    }
}
