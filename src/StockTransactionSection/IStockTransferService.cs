/*
 * Declares stock transfer operations. They cover untyped get, insert and edit, a paged search, and
 * a separate pair for external transfers: fetching one by id and changing a transfer's status.
 */
using ClinicModel.StockTransactionSection;
using HealthyPlusCore.Models;
using HealthyPlusModel.StockTransactionSection;

namespace ClinicService.StockTransactionSection;

public interface IStockTransferService : IBaseBusinessService<StockTransfer, StockTransferViewModel>
{
    Task<object?> GetById(int id, int clinicId, string clinicUserId);
    Task<object?> Insert(StockTransferViewModel model, int clinicId, string clinicUserId);
    Task<object?> Edit(StockTransferViewModel model, int clinicId, string clinicUserId);
    Task<HealthyPlusCore.Models.SearchResponseViewModel> Search(StockTransferSearchModel model, int clinicId, string clinicUserId);

    #region external transfer

    /// <summary>
    /// External transfers have their own lookup, separate from GetById.
    /// </summary>
    public Task<object?> GetExternalTransferById(int id, int clinicId, string clinicUserId);

    /// <summary>
    /// Takes a whole transfer view model rather than just an id and a status value.
    /// </summary>
    public Task<object?> ChangeStockTransferStatus(StockTransferViewModel model, int clinicId, string clinicUserId);
    #endregion
}
