/*
 * A purchase return document implementing ICodeInterface, linked to one purchase invoice by
 * PurchaseInvoiceId, with a release date, notes, float Total, return lines that start empty, and a
 * nullable ReturnedPurchaseInvoiceItem_Delete list of ints.
 */
using HealthyPlusCore.Interface;

namespace ClinicModel.StockTransactionSection.Invoice
{
    public class ReturnedPurchaseInvoiceViewModel : ICodeInterface
    {
        public int? ReturnedPurchaseInvoiceId { get; set; }
        public int? Code { get; set; }
        public int PurchaseInvoiceId { get; set; }
        public DateTime ReleaseDate { get; set; }
        public string? Notes { get; set; }
        public float Total { get; set; }
        public List<ReturnedPurchaseInvoiceItemViewModel> ReturnedPurchaseInvoiceItem { get; set; } = new();
        public List<int>? ReturnedPurchaseInvoiceItem_Delete { get; set; }
    }
}
