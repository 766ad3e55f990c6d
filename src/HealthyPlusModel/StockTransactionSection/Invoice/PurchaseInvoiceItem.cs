/*
 * Links a purchase invoice to a drug and to the unit the drug was bought in. The line keeps its
 * own count, price, discount, notes and optional expiry date. Any quantities later sent back are
 * listed as ReturnedPurchaseInvoiceItem rows.
 */
using HealthyPlusModel.DrugSection;

namespace HealthyPlusModel.StockTransactionSection.Invoice
{
    /// <summary>
    /// One drug line of a purchase invoice: Count of DrugUnit at ItemPrice less ItemDiscount each.
    /// </summary>
    public class PurchaseInvoiceItem : BasicClinicUserTable
    {
        public int PurchaseInvoiceItemId { get; set; }
        public int PurchaseInvoiceId { get; set; }
        public PurchaseInvoice PurchaseInvoice { get; set; } = null!;
        public int DrugId { get; set; }
        public Drug Drug { get; set; } = null!;
        public int DrugUnitId { get; set; }
        public DrugUnit DrugUnit { get; set; } = null!;
        /// <summary>
        /// As a float the count may be fractional, counted in DrugUnitId's unit.
        /// </summary>
        public float Count { get; set; }
        public float ItemPrice { get; set; }
        public float ItemDiscount { get; set; }
        public string? Notes { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public List<ReturnedPurchaseInvoiceItem> ReturnedPurchaseInvoiceItem { get; set; } = new();
    }
}
