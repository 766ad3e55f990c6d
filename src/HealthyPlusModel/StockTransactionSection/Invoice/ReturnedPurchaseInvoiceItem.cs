namespace HealthyPlusModel.StockTransactionSection.Invoice
{
    /// <summary>
    /// A quantity of one purchase invoice line sent back to the supplier, in that line's unit.
    /// </summary>
    public class ReturnedPurchaseInvoiceItem : BasicClinicUserTable
    {
        public int ReturnedPurchaseInvoiceItemId { get; set; }
        public int ReturnedPurchaseInvoiceId { get; set; }
        public ReturnedPurchaseInvoice ReturnedPurchaseInvoice { get; set; } = null!;
        public int PurchaseInvoiceItemId { get; set; }
        public PurchaseInvoiceItem PurchaseInvoiceItem { get; set; } = null!;
        public float Count { get; set; }
        public float ItemPrice { get; set; }
        public string? Notes { get; set; }
    }
}
