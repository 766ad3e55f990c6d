/*
 * A purchase return line tied to one purchase invoice line through PurchaseInvoiceItemId, with a
 * float count, unit price and notes.
 */
namespace ClinicModel.StockTransactionSection.Invoice
{
    public class ReturnedPurchaseInvoiceItemViewModel
    {
        public int ReturnedPurchaseInvoiceItemId { get; set; }
        public int? Code { get; set; }
        public int PurchaseInvoiceItemId { get; set; }
        public float Count { get; set; }
        public float ItemPrice { get; set; }
        public string? Notes { get; set; }
    }
}
