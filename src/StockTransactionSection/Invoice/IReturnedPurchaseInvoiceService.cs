using ClinicModel.StockTransactionSection.Invoice;
using HealthyPlusModel.StockTransactionSection.Invoice;

namespace ClinicService.StockTransactionSection.Invoice;

public interface IReturnedPurchaseInvoiceService : IBaseBusinessService<ReturnedPurchaseInvoice, ReturnedPurchaseInvoiceViewModel>
{
    /// <summary>
    /// جستجو در گزارش فاکتورهای خرید برگشت شده
    /// </summary>
    Task<HealthyPlusCore.Models.SearchResponseViewModel> Search(ReturnedPurchaseInvoiceSearchModel model, int clinicId, string clinicUserId);

    /// <summary>
    /// بررسی فاکتور خرید برای برگشت خرید
    /// منطق: چرخه حیات PurchaseInvoice برای ReturnedPurchaseInvoice
    /// </summary>
    Task<object?> CheckReturnedPurchaseInvoice(int purchaseInvoiceCode, int clinicBranchId, int clinicId, string clinicUserId);
    Task<object?> GetById(int id, int clinicId, string clinicUserId);
    Task<object?> Insert(ReturnedPurchaseInvoiceViewModel model, int clinicId, string clinicUserId);
    Task<object?> Edit(ReturnedPurchaseInvoiceViewModel model, int clinicId, string clinicUserId);
}
