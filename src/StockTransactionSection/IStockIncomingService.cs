/*
 * Declares stock incoming operations. Get, insert and edit return untyped, nullable results.
 * Search is paged and uses the fully qualified response type even though its namespace is
 * imported.
 */
using ClinicModel.StockTransactionSection;
using HealthyPlusCore.Models;
using HealthyPlusModel.StockTransactionSection;

namespace ClinicService.StockTransactionSection;

/// <summary>
/// Inherits the base business service for StockIncoming alongside these members.
/// </summary>
public interface IStockIncomingService : IBaseBusinessService<StockIncoming, StockIncomingViewModel>
{
    Task<object?> GetById(int id, int clinicId, string clinicUserId);
    Task<object?> Insert(StockIncomingViewModel model, int clinicId, string clinicUserId);
    Task<object?> Edit(StockIncomingViewModel model, int clinicId, string clinicUserId);
    /// <summary>
    /// Uses the fully qualified name because HealthyPlusCore.Models is not imported here.
    /// </summary>
    Task<HealthyPlusCore.Models.SearchResponseViewModel> Search(StockIncomingSearchModel model, int clinicId, string clinicUserId);
}
