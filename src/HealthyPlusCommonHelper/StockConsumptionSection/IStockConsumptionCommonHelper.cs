using ClinicModel.StockTransactionSection;
using HealthyPlusCore.Models;
using HealthyPlusCore.Models.StockTransactionSection;
using HealthyPlusModel.OperationRecordSection;

namespace HealthyPlusCommonHelper.StockConsumptionSection
{
    /// <summary>
    /// The drugs used on treatment records of the clinic, filtered by the search model.
    /// </summary>
    public interface IStockConsumptionCommonHelper
    {
        IQueryable<OperationRecordDrug> GenerateQuery(StockConsumptionSearchModel model, int clinicId);
        Task<List<StockConsumptionRow>> GetAllRows(StockConsumptionSearchModel model, int clinicId);
        Task<SearchResponseViewModel> Search(StockConsumptionSearchModel model, int clinicId);
    }
}
