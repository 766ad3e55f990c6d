/*
 * Declares stock outgoing operations. Get, insert and edit return untyped, nullable results. There
 * are two paged queries: a general search and a total-withdrawals report with its own search
 * model.
 */
using ClinicModel.StockTransactionSection;
using HealthyPlusCore.Models;
using HealthyPlusModel.StockTransactionSection;

namespace ClinicService.StockTransactionSection;

public interface IStockOutcomingService : IBaseBusinessService<StockOutcoming, StockOutcomingViewModel>
{
    Task<object?> GetById(int id, int clinicId, string clinicUserId);
    Task<object?> Insert(StockOutcomingViewModel model, int clinicId, string clinicUserId);
    Task<object?> Edit(StockOutcomingViewModel model, int clinicId, string clinicUserId);
    Task<HealthyPlusCore.Models.SearchResponseViewModel> Search(StockOutcomingSearchModel model, int clinicId, string clinicUserId);
    /// <summary>
    /// Writes the response type without qualification, relying on the imported
    /// HealthyPlusCore.Models namespace.
    /// </summary>
    Task<SearchResponseViewModel> TotalWithdrawals(TotalWithdrawalsSearchModel model, int clinicId, string clinicUserId);
}
