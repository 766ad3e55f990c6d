/*
 * Purchase invoice header implementing ICodeInterface: the stock, branch and supplier it belongs
 * to, release and optional due dates, float Total and Discount, and its lines.
 */
using HealthyPlusCore.Interface;

namespace ClinicModel.StockTransactionSection.Invoice
{
    public class PurchaseInvoiceViewModel : ICodeInterface
    {
        public int? PurchaseInvoiceId { get; set; }
        public int? Code { get; set; }
        public int ClinicStockId { get; set; }
        public int ClinicBranchId { get; set; }
        public int SupplierId { get; set; }
        public DateTime ReleaseDate { get; set; }
        public DateTime? DueDate { get; set; }
        public string? Notes { get; set; }
        public float Total { get; set; }
        public float Discount { get; set; }
        /// <summary>
        /// Starts as an empty list rather than null, unlike the nullable PurchaseInvoiceItem_Delete
        /// list.
        /// </summary>
        public List<PurchaseInvoiceItemViewModel> PurchaseInvoiceItem { get; set; } = new();
        public List<int>? PurchaseInvoiceItem_Delete { get; set; }
    }
}
