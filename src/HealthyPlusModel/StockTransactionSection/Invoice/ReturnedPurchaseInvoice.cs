/*
 * Records goods sent back to the supplier against one purchase invoice, with a date, total and
 * notes, and the returned quantities as ReturnedPurchaseInvoiceItem lines.
 */
namespace HealthyPlusModel.StockTransactionSection.Invoice
{
    public class ReturnedPurchaseInvoice : BasicClinicUserTable
    {
        public int ReturnedPurchaseInvoiceId { get; set; }
        public DateTime ReleaseDate { get; set; }
        public int PurchaseInvoiceId { get; set; }
        public PurchaseInvoice PurchaseInvoice { get; set; } = null!;
        public string? Notes { get; set; }
        public float Total { get; set; }
        public List<ReturnedPurchaseInvoiceItem> ReturnedPurchaseInvoiceItem { get; set; } = new();
    }
}
