using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.StockTransactionSection.Invoice;

namespace HealthyPlusModel.SupplierSection
{
    /// <summary>
    /// A movement of a supplier's account: In is what the clinic owes (a purchase), Out what it
    /// paid or returned; a payment from a locker links its cash book withdrawal.
    /// </summary>
    public class SupplierMoneyTransaction : BasicClinicUserBranchTable
    {
        public int SupplierMoneyTransactionId { get; set; }
        public DateTime TransactionDate { get; set; }
        public int SupplierId { get; set; }
        public float In { get; set; }
        public float Out { get; set; }
        public string? Notes { get; set; }
        public ClinicBranch? ClinicBranch { get; set; }
        public int? ClinicLockerId { get; set; }
        public ClinicLocker? ClinicLocker { get; set; }
        public int? ClinicMoneyTransactionId { get; set; }
        public int? PurchaseInvoiceId { get; set; }
        public PurchaseInvoice? PurchaseInvoice { get; set; }
        public int? ReturnedPurchaseInvoiceId { get; set; }
        public ReturnedPurchaseInvoice? ReturnedPurchaseInvoice { get; set; }
    }
}
