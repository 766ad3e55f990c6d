/*
 * Records a purchase of drugs from a supplier into a clinic stock at a branch. It holds a release
 * date, an optional due date, a total, a discount and notes. Its lines and any returns to the
 * supplier hang off it as lists, and the users who created and modified it are linked.
 */
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.ClinicUserSection;
using HealthyPlusModel.SupplierSection;

namespace HealthyPlusModel.StockTransactionSection.Invoice
{
    public class PurchaseInvoice : BasicClinicUserTable
    {
        public int PurchaseInvoiceId { get; set; }
        public DateTime ReleaseDate { get; set; }
        public DateTime? DueDate { get; set; }
        public int ClinicStockId { get; set; }
        public ClinicStock ClinicStock { get; set; } = null!;
        public int ClinicBranchId { get; set; }
        public int SupplierId { get; set; }
        public Supplier Supplier { get; set; } = null!;
        public string? Notes { get; set; }
        public float Total { get; set; }
        public float Discount { get; set; }
        public ClinicUser? Created { get; set; }
        public ClinicUser? Modified { get; set; }
        public List<PurchaseInvoiceItem> PurchaseInvoiceItem { get; set; } = new();
        public List<ReturnedPurchaseInvoice> ReturnedPurchaseInvoice { get; set; } = new();
    }
}
