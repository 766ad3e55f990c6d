/*
 * Declares a stock consumption search and an Excel-style export. It does not extend the base
 * business service.
 */
using ClinicModel.StockTransactionSection;
using HealthyPlusCore.Models;
using HealthyPlusCore.Models.StockTransactionSection;
using HealthyPlusModel.StockTransactionSection;

namespace ClinicService.StockTransactionSection;

public interface IStockConsumptionService
{
    Task<SearchResponseViewModel> Search(StockConsumptionSearchModel model, int clinicId, string clinicUserId);
    /// <summary>
    /// The export takes a language code and returns a string.
    /// </summary>
    Task<string> ExportStockConsumptioneReport(StockConsumptionSearchModel model, int clinicId, string clinicUserId, string lang);
}
