/*
 * Declares stock reports: actual stock per drug, a transaction log, and stock balances. All three
 * share one search model and are scoped by clinic and user. Excel exports of the first two take a
 * language code.
 */
using ClinicModel.StockTransactionSection;
using HealthyPlusCore.Models;

namespace ClinicService.StockTransactionSection;

public interface IStockTransactionReportService
{

    Task<SearchResponseViewModel> ActualStockDrug(StockTransactionReportSearchModel model,
        int clinicId, string clinicUserId);

    Task<SearchResponseViewModel> StockTransactionLog(StockTransactionReportSearchModel model,
        int clinicId, string clinicUserId);

    /// <summary>
    /// Unlike the other two reports, this one returns an untyped object rather than a paged
    /// response.
    /// </summary>
    Task<object> StocksBalance(StockTransactionReportSearchModel model,
        int clinicId, string clinicUserId);


    #region Export to excel
    
    /// <summary>
    /// Exports take the same search model as the matching query and return a string.
    /// </summary>
    Task<string> ExportActualStockDrug(StockTransactionReportSearchModel model,
        int clinicId, string clinicUserId, string lang);
    
    Task<string> ExportStockTransactionLog(StockTransactionReportSearchModel model,
        int clinicId, string clinicUserId, string lang);
    
    #endregion
}
