/*
 * Lists and edits drug unit prices for one clinic, always filtered by the clinic id passed in.
 * GetPrices turns the clinic's drugs into view models, each with its units nested inside.
 * UpdateUnitPrice overwrites cost and selling price on one drug unit and stamps who changed it and
 * when. Both catch any exception and hand it to LogError with the call's inputs. Reads then return
 * null, and updates return false with the exception message.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Chronicle.Services;
using ClinicModel.DrugPriceSection;
using HealthyPlusCommonHelper;
using HealthyPlusModel;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace ClinicService.DrugPriceSection;

public class DrugPriceService : BaseService, IDrugPriceService
{
    public DrugPriceService(
        HealthyPlusContext db,
        IExternalApiLoggingService externalLogService,
        IMapper mapper,
        Chronicle.Services.IErrorLoggingService errorLogger,
        IHttpContextAccessor httpContextAccessor
    )
        : base(db, externalLogService, mapper, errorLogger, httpContextAccessor) { }

    /// <summary>
    /// Returns an empty list for a clinic with no drugs, but null when the query throws, so callers
    /// must handle both.
    /// </summary>
    public async Task<List<DrugPriceItemViewModel>> GetPrices(int clinicId, string clinicUserId)
    {
        try
        {
            var rows = await db
                .Drugs.Include(d => d.DrugCategory)
                .Include(d => d.DrugUnit)
                .ThenInclude(du => du.Unit)
                .Where(d => d.ClinicId == clinicId)
                .OrderBy(d => d.DrugCategory == null ? "" : d.DrugCategory.Name)
                .ThenBy(d => d.Name)
                .AsNoTracking()
                .Select(d => new DrugPriceItemViewModel
                {
                    DrugId = d.DrugId,
                    DrugCategoryId = d.DrugCategoryId,
                    DrugCategoryName = d.DrugCategory == null ? "" : d.DrugCategory.Name,
                    DrugName = d.Name,
                    IsActive = d.IsActive,
                    IsLock = d.IsLock,
                    Units = d.DrugUnit.OrderBy(u => u.Order)
                        .Select(
                            u =>
                                new DrugPriceUnitViewModel
                                {
                                    DrugUnitId = u.DrugUnitId,
                                    UnitId = u.UnitId,
                                    UnitName = u.Unit == null ? "" : u.Unit.Name,
                                    Order = u.Order,
                                    ConversionFactor = u.ConversionFactor,
                                    Cost = (float)(u.Cost ?? 0),
                                    SellingPrice = (float)(u.SellingPrice ?? 0),
                                }
                        )
                        .ToList(),
                })
                .ToListAsync();
            return rows;
        }
        catch (Exception ex)
        {
            await LogError(ex, new { clinicId, clinicUserId });
            return null;
        }
    }

    public async Task<(bool success, string message)> UpdateUnitPrice(
        UpdateDrugUnitPriceModel model,
        int clinicId,
        string clinicUserId
    )
    {
        // Ids of zero or below are rejected before any database call.
        if (model.DrugUnitId <= 0)
            return (false, "Invalid drug unit id");
        try
        {
            var drugUnit = await db
                .DrugUnits.Include(u => u.Drug)
                .FirstOrDefaultAsync(u => u.DrugUnitId == model.DrugUnitId && u.ClinicId == clinicId);
            if (drugUnit == null)
                return (false, "Drug unit not found");
            drugUnit.Cost = (decimal)model.Cost;
            drugUnit.SellingPrice = (decimal)model.SellingPrice;
            drugUnit.ModifiedDate = DateTime.UtcNow;
            drugUnit.ModifiedId = clinicUserId;
            await db.SaveChangesAsync();
            // Success carries a null message; only failures have text.
            return (true, null);
        }
        catch (Exception ex)
        {
            await LogError(ex, model);
            return (false, ex.Message);
        }
    }
}
