/*
 * Shapes a sales bill item into an anonymous object for output, holding its own fields, its
 * returned lines and the drug details built by IDrugHelper.SelectDrugDetails.
 */
using AutoMapper;
using Chronicle.Services;
using ClinicModel.StockTransactionSection;
using ClinicService.DrugSection.Helper;
using HealthyPlusCore.Enums;
using HealthyPlusModel;
using HealthyPlusModel.StockTransactionSection.Sales;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace ClinicService.StockTransactionSection.Helper;

public class SalesBillHelper:BaseService,ISalesBillHelper
{
    private IDrugHelper drugHelper;

    public SalesBillHelper(HealthyPlusContext db, IExternalApiLoggingService externalLogService,
        IMapper mapper, IDrugHelper drugHelper, IErrorLoggingService errorLogger, IHttpContextAccessor? httpContextAccessor = null) :
        base(db, externalLogService,
            mapper, errorLogger, httpContextAccessor)
    {
        this.drugHelper = drugHelper;
    }

    public object SelectSalesBillItem(SalesBillItem item)
    {
        return new
        {
            item.SalesBillItemId,
            item.Code,
            item.DrugId,
            item.DrugUnitId,
            item.Count,
            item.ItemPrice,
            item.ItemDiscount,
            item.Notes,
            item.ExpirationDate,
            ReturnedItems = item.ReturnedSalesBillItem.Select(y => new
            {
                y.Count, y.ItemPrice,
                y.Notes,
                y.Code,
                y.ReturnedSalesBillItemId
            }),
            Drug = this.drugHelper.SelectDrugDetails(item.Drug)
        };
    }
}
