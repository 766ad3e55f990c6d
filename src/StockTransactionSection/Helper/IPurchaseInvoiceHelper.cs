/*
 * Declares purchase-invoice helpers: price statistics for a drug, and projection of an invoice
 * item.
 */
using HealthyPlusCore.Enums;
using HealthyPlusModel.StockTransactionSection.Invoice;

namespace ClinicService.StockTransactionSection.Helper;

public interface IPurchaseInvoiceHelper
{
    /// <summary>
    /// The statistic type is nullable and the result is a float.
    /// </summary>
    Task<float> ItemPriceStatistics(int drugId, int clinicId, PurchaseInvoiceItemPriceStatisticsEnum? type);
    /// <summary>
    /// Runs synchronously and returns an untyped projection.
    /// </summary>
    object SelectPurchaseInvoiceItem(PurchaseInvoiceItem item);
}
