/*
 * Declares purchase invoice operations on top of the base business service. Get, insert and edit
 * return untyped, nullable results, and search returns a fully qualified paged response.
 */
using ClinicModel.StockTransactionSection.Invoice;
using HealthyPlusModel.StockTransactionSection.Invoice;

namespace ClinicService.StockTransactionSection.Invoice;

public interface IPurchaseInvoiceService : IBaseBusinessService<PurchaseInvoice, PurchaseInvoiceViewModel>
{
    Task<object?> GetById(int id, int clinicId, string clinicUserId);
    Task<object?> Insert(PurchaseInvoiceViewModel model, int clinicId, string clinicUserId);
    Task<object?> Edit(PurchaseInvoiceViewModel model, int clinicId, string clinicUserId);
    Task<HealthyPlusCore.Models.SearchResponseViewModel> Search(PurchaseInvoiceSearchModel model, int clinicId, string clinicUserId);
}
