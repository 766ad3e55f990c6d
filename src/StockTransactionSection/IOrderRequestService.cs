/*
 * Declares order request operations. Get, insert and edit return untyped, nullable results instead
 * of the view model, so callers must cast or serialize them. Search returns a paged response.
 */
using ClinicModel.StockTransactionSection;
using HealthyPlusModel.StockTransactionSection;

namespace ClinicService.StockTransactionSection;

/// <summary>
/// Inherits the base business service for OrderRequest alongside these members.
/// </summary>
public interface IOrderRequestService : IBaseBusinessService<OrderRequest, OrderRequestViewModel>
{
    Task<object?> GetById(int id, int clinicId, string clinicUserId);
    Task<object?> Insert(OrderRequestViewModel model, int clinicId, string clinicUserId);
    Task<object?> Edit(OrderRequestViewModel model, int clinicId, string clinicUserId);
    /// <summary>
    /// Uses the fully qualified SearchResponseViewModel because HealthyPlusCore.Models is not imported
    /// here.
    /// </summary>
    Task<HealthyPlusCore.Models.SearchResponseViewModel> Search(OrderRequestSearchModel model, int clinicId, string clinicUserId);
}
