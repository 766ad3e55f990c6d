/*
 * Converts between a drug's units by multiplying per-level conversion factors read from the
 * database, shapes a drug entity into a plain output object, and checks a barcode against the
 * clinic's stock transaction settings. The three methods share no state and can be called in any
 * order, using the inherited context and ClinicConfig lookup.
 */
using AutoMapper;
using ClinicModel.DrugSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using HealthyPlusCore.Enums;
using HealthyPlusModel;
using HealthyPlusModel.DrugSection;
using Chronicle.Services;
using System;
using System.Threading.Tasks;
using System.Linq;
using HealthyPlusCore.Models.ClinicSection.ClinicConfig;

namespace ClinicService.DrugSection.Helper;

public class DrugHelper(HealthyPlusContext db,IMapper mapper,IErrorLoggingService errorLogger,IHttpContextAccessor httpContextAccessor, Chronicle.Services.IExternalApiLoggingService externalLogService) : BaseService(db,externalLogService,mapper,errorLogger,httpContextAccessor), IDrugHelper
{
    /// <summary>
    /// Units are ranked by Order, and the result is the product of ConversionFactor over every
    /// Order from the start unit's up to, but not including, the target's. Example: orders 1
    /// (factor 10), 2 (factor 12) and 3 (no factor) give 10 × 12 = 120 from order 1 to order 3.
    /// </summary>
    public async Task<float> ConvertToSmallUnit(int clinicId, int drugId, int drugUnitId, int? drugUnitFinihId = null)
    {
        // An unknown unit id yields Order 0 because FirstOrDefaultAsync returns the default.
        var start = await db.DrugUnits
            .Where(du => du.DrugUnitId == drugUnitId && du.ClinicId == clinicId && du.ClinicId == clinicId)
            .OrderBy(du => du.Order)
            .Select(du => du.Order)
            .FirstOrDefaultAsync();
        float totalConversionFactor = 1;
        // Without a finish unit, the target is this drug's lowest-ordered unit whose factor is
        // null or zero.
        var end = drugUnitFinihId == null
            ? await db.DrugUnits
                .Where(du => du.DrugId == drugId && du.ClinicId == clinicId && (du.ConversionFactor == null ||
                             du.ConversionFactor == 0))
                .OrderBy(du => du.Order)
                .Select(du => du.Order)
                .FirstOrDefaultAsync()
            : await db.DrugUnits
                .Where(du => du.DrugUnitId == drugUnitFinihId && du.ClinicId == clinicId)
                .OrderBy(du => du.Order)
                .Select(du => du.Order)
                .FirstOrDefaultAsync();
        // When start is not below end, the loop is skipped and the factor stays 1.
        while (start < end)
        {
            // A missing row or a null factor reads as 0, which makes the whole product 0.
            var conversionFactor = await db.DrugUnits
                .Where(du => du.DrugId == drugId && du.Order == start)
                .Select(du => du.ConversionFactor ?? 0)
                .FirstOrDefaultAsync();
            totalConversionFactor *= conversionFactor;
            start += 1;
        }
        return totalConversionFactor;
    }
    /// <summary>
    /// DrugUnit and each unit's Unit are read directly, so they must be loaded, while a missing
    /// category or clinic becomes null.
    /// </summary>
    public object SelectDrugDetails(Drug drug)
    {
        if (drug == null)
        {
            throw new Exception("The drug object is null. Please ensure that a valid drug object is provided.");
        }
        return new
        {
            drug.DrugId,
            drug.Name,
            drug.Barcode,
            drug.HasExpirationDate,
            drug.IsLock,
            drug.IsActive,
            DrugCategory = drug.DrugCategory != null ? new
            {
                drug.DrugCategory.DrugCategoryId,
                drug.DrugCategory.Name
            } : null,
            DrugUnits = drug.DrugUnit
                .Select(y => new
                {
                    y.DrugUnitId,
                    y.UnitId,
                    y.DrugId,
                    y.ConversionFactor,
                    y.Code,
                    Order = y.Order,
                    Cost = y.Cost,
                    SellingPrice = y.SellingPrice,
                    UnitCode = y.Unit.Code,
                    UnitName = y.Unit.Name,
                }),
            Clinic = drug.Clinic != null ? new
            {
                drug.Clinic.Name
            } : null,
        };
    }

    /// <summary>
    /// Throws when the clinic sets a BarcodeLength and a non-null barcode differs, e.g. length 13
    /// with "12345". A null barcode or unset length passes.
    /// </summary>
    public async Task CheckBarcode(int clinicId, DrugViewModel model)
    {
        var config = await ClinicConfig<StockTransactionConfig>(clinicId, ClinicConfigTypeEnum.StockTransaction);
        if (model.Barcode != null)
        {
            {
                if (config.BarcodeLength != null)
                {
                    if (model.Barcode.Length != (int)config.BarcodeLength)
                    {
                        throw new ArgumentException($"Barcode must be {config.BarcodeLength} characters.");
                    }
                }
            }
        }
    }
}
