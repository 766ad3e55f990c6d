/*
 * Declares stock reporting helpers. Each report comes in a paged form returning
 * SearchResponseViewModel and a full-list form. There is also a balance query and a generic
 * overdraft check.
 */
using ClinicModel.StockTransactionSection;
using HealthyPlusCore.Interface;
using HealthyPlusCore.Models;

namespace ClinicService.StockTransactionSection.Helper;

public interface IStockTransactionHelper
{
    Task<SearchResponseViewModel> ActualStock(StockTransactionReportSearchModel model,
        int clinicId);

    /// <summary>
    /// Full-list counterpart of ActualStock, using the same search model.
    /// </summary>
    public Task<List<StockTransactionActualViewModel>> AllActualStock(StockTransactionReportSearchModel model,
        int clinicId);

    Task<SearchResponseViewModel> TransactionLog(StockTransactionReportSearchModel model,
        int clinicId);
    
    /// <summary>
    /// Full-list counterpart of TransactionLog.
    /// </summary>
    Task<List<StockTransactionLogViewModel>> AllTransactionLog(StockTransactionReportSearchModel model,
        int clinicId);

    /// <summary>
    /// clinicStockList defaults to null, so callers may leave out the stock filter.
    /// </summary>
    Task<List<StocksBalanceViewModel>> StocksBalance(int clinicId, string clinicUserId,
        List<int>? clinicStockList = null);

    /// <summary>
    /// T2 is constrained to class so that correctionModel can default to null. Both type arguments
    /// must implement IStockItemInterface.
    /// </summary>
    Task StopOverdraft<T1, T2>(T1 item, int clinicId, int clinicStockId, T2? correctionModel = null)
        where T1 : IStockItemInterface
        where T2 : class, IStockItemInterface;
}
