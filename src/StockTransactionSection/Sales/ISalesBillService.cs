using ClinicModel.StockTransactionSection.Sales;
using HealthyPlusCore;
using HealthyPlusModel.StockTransactionSection.Sales;

namespace ClinicService.StockTransactionSection.Sales;

public interface ISalesBillService : IBaseBusinessService<SalesBill,SalesBillViewModel>
{
    Task<HealthyPlusCore.Models.SearchResponseViewModel> Search(SalesBillSearchModel model, int clinicId, string clinicUserId);
    Task<object?> GetById(int id, int clinicId, string clinicUserId);
    Task<object?> Insert(SalesBillViewModel model, int clinicId, string clinicUserId);

    Task<object?> Edit(SalesBillViewModel model, int clinicId, string clinicUserId);
    
    /// <summary>
    /// خروجی گزارش فاکتور فروش
    /// </summary>
    Task<string> ExportReceiptReport(int id, int clinicId, string clinicUserId);
    
    /// <summary>
    /// خروجی اکسل گزارش فاکتورهای فروش
    /// </summary>
    Task<string> ExportSalesBillReport(SalesBillSearchModel model, int clinicId, string clinicUserId, string lang);
    
    /// <summary>
    /// دریافت خطوط آیتم‌های فاکتور برای گزارش فیش فروش
    /// </summary>
    Task<List<SalesBillItemLineReportModel>> GetReportItemLines(int id, int clinicId, string clinicUserId);
    
    /// <summary>
    /// جستجوی گزارش فروش آیتم‌های فاکتورهای فروش (فعال)
    /// </summary>
    Task<HealthyPlusCore.Models.SearchResponseViewModel> SearchRecordReport(SalesBillSearchModel model, int clinicId, string clinicUserId);

    /// <summary>
    /// مجموع مبالغ گزارش فروش آیتم‌های فاکتورهای فروش (فعال)
    /// </summary>
    Task<SalesBillRecordReportTotalModel> SearchRecordReportTotal(SalesBillSearchModel model, int clinicId, string clinicUserId);
}
