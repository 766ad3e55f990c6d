/*
 * Reports purchase-price statistics for one drug in one clinic and shapes purchase invoice items
 * for output. ItemPriceStatistics converts each net line price to a price per smallest unit
 * through IDrugHelper.ConvertToSmallUnit, then takes the minimum, average or maximum.
 * SelectPurchaseInvoiceItem nests the item's returns and the drug details from IDrugHelper.
 */
using AutoMapper;
using Chronicle.Services;
using ClinicModel.StockTransactionSection;
using ClinicService.DrugSection.Helper;
using HealthyPlusCore.Enums;
using HealthyPlusModel;
using HealthyPlusModel.StockTransactionSection.Invoice;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace ClinicService.StockTransactionSection.Helper;

public class PurchaseInvoiceHelper:BaseService,IPurchaseInvoiceHelper
{
    private IDrugHelper drugHelper;

    public PurchaseInvoiceHelper(HealthyPlusContext db, IExternalApiLoggingService externalLogService,
        IMapper mapper, IDrugHelper drugHelper, IErrorLoggingService errorLogger, IHttpContextAccessor? httpContextAccessor = null) :
        base(db, externalLogService,
            mapper, errorLogger, httpContextAccessor)
    {
        this.drugHelper = drugHelper;
    }

    public async Task<float> ItemPriceStatistics(int drugId, int clinicId,
        PurchaseInvoiceItemPriceStatisticsEnum? type)
    {
        var itemPriceStatics = await db.PurchaseInvoiceItems.Where(s => s.ClinicId == clinicId && s.DrugId == drugId)
            .Select(s => new ItemPriceStatisticsModel
            {
                DrugUnitId = s.DrugUnitId,
                Count = s.Count,
                ItemPrice = s.ItemPrice,
                ItemDiscount = s.ItemDiscount,
                Price = s.ItemPrice - s.ItemDiscount,
            }).ToListAsync();
    
        foreach (var item in itemPriceStatics)
        {
            // Lines may be bought in different units, so dividing by the unit's small-unit factor
            // makes their prices comparable: price 12 less discount 2 with factor 10 gives 1.
            var num = await drugHelper.ConvertToSmallUnit(clinicId, drugId, item.DrugUnitId);
            item.FinalItemPrice = item.Price / num;
        }
        // Min, Average and Max throw on an empty list, so a drug with no purchases returns 0.
        if (itemPriceStatics.Count == 0)
        {
            return 0;
        }

        // Each line weighs the same in the average whatever its Count; a null or unlisted type
        // gives 0.
        float result = type switch
        {
            PurchaseInvoiceItemPriceStatisticsEnum.Minmum => itemPriceStatics.Min(s => s.FinalItemPrice),
            PurchaseInvoiceItemPriceStatisticsEnum.Avarage => itemPriceStatics.Average(s => s.FinalItemPrice),
            PurchaseInvoiceItemPriceStatisticsEnum.Maximum => itemPriceStatics.Max(s => s.FinalItemPrice),
            _ => 0,
        };

        return result;

    }
    
    public object SelectPurchaseInvoiceItem(PurchaseInvoiceItem item)
    {
        return new
        {
            item.PurchaseInvoiceItemId,
            item.Code,
            item.DrugId,
            item.DrugUnitId,
            item.Count,
            item.ItemPrice,
            item.ItemDiscount,
            item.Notes,
            item.ExpirationDate,
            ReturnedItems = item.ReturnedPurchaseInvoiceItem.Select(y => new
            {
                y.Count, y.ItemPrice,
                y.Notes,
                y.Code,
                y.ReturnedPurchaseInvoiceItemId
            }),
            Drug = this.drugHelper.SelectDrugDetails(item.Drug)
        };
    }
}
