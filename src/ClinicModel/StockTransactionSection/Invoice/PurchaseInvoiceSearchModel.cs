namespace ClinicModel.StockTransactionSection.Invoice
{
    /// <summary>
    /// Filters of the purchase invoice search; no store list means all of the user's stores.
    /// </summary>
    public class PurchaseInvoiceSearchModel
    {
        public int Skip { get; set; }
        public int Take { get; set; }
        public string? Notes { get; set; }
        public int? Code { get; set; }
        public int? SupplierId { get; set; }
        public List<int>? ClinicStockList { get; set; }
        public DateTime? ReleaseDateFrom { get; set; }
        public DateTime? ReleaseDateTo { get; set; }
    }
}
