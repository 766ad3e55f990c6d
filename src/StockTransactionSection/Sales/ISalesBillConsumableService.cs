using ClinicModel.StockTransactionSection.Sales;
using HealthyPlusCore;
using HealthyPlusModel.StockTransactionSection.Sales;

namespace ClinicService.StockTransactionSection.Sales;

public interface ISalesBillConsumableService : IBaseBusinessService<SalesBillConsumable, SalesBillConsumableViewModel>
{
    /// <summary>
    /// بروزرسانی قیمت‌های اقلام مصرفی بر اساس بیمار و شرکت فعلی
    /// </summary>
    /// <param name="salesBillId">شناسه فاکتور فروش</param>
    /// <returns>موفقیت یا شکست عملیات</returns>
    Task<bool> UpdatePrices(int salesBillId);
}
