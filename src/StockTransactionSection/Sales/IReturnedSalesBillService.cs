/*
 * Declares returned-sales-bill operations: a paged search, untyped get, insert and edit, and a
 * check of the original sales bill before a return.
 */
using ClinicModel.StockTransactionSection.Sales;
using HealthyPlusCore;
using HealthyPlusModel.StockTransactionSection.Sales;

namespace ClinicService.StockTransactionSection.Sales;

public interface IReturnedSalesBillService : IBaseBusinessService<ReturnedSalesBill, ReturnedSalesBillViewModel>
{
    /// <summary>
    /// جستجو در گزارش فاکتورهای برگشت فروش شده
    /// </summary>
    Task<HealthyPlusCore.Models.SearchResponseViewModel> Search(ReturnedSalesBillSearchModel model, int clinicId, string clinicUserId);
    Task<object?> GetById(int id, int clinicId, string clinicUserId);
    Task<object?> Insert(ReturnedSalesBillViewModel model, int clinicId, string clinicUserId);
    Task<object?> Edit(ReturnedSalesBillViewModel model, int clinicId, string clinicUserId);
    /// <summary>
    /// Looks up the source bill by its sales bill code within a branch, not by record id. The
    /// result is untyped and nullable.
    /// </summary>
    Task<object?> CheckReturnedSalesBill(int salesBillCode, int clinicBranchId, int clinicId, string clinicUserId);
}
