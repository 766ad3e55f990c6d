/*
 * Declares a synchronous helper that projects a sales bill item.
 */
using HealthyPlusModel.StockTransactionSection.Sales;

namespace ClinicService.StockTransactionSection.Helper;

public interface ISalesBillHelper
{
    object SelectSalesBillItem(SalesBillItem item);
}
