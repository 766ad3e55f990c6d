/*
 * Manages consumable charge lines on sales bills, scoped to a clinic. Manual consumables are
 * inserted, edited and deleted through overrides of the base business service; these overrides log
 * any exception and return null or false instead of throwing. Consumables linked to a sales bill
 * item are staged by CreateForSalesBillItem, and UpdatePrices later recalculates their prices from
 * the drug unit cost. Listing all of a clinic's consumables is blocked.
 */
using AutoMapper;
using Chronicle.Services;
using ClinicModel.StockTransactionSection.Sales;
using HealthyPlusCommonHelper;
using HealthyPlusModel;
using HealthyPlusModel.StockTransactionSection.Sales;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ClinicService.StockTransactionSection.Sales;
public class SalesBillConsumableService :
    BaseBusinessService<SalesBillConsumable, SalesBillConsumableViewModel>,
    ISalesBillConsumableService
{
    public SalesBillConsumableService(HealthyPlusContext db,
        IExternalApiLoggingService externalLogService,
        IMapper mapper,
        IErrorLoggingService errorLogger,
        IHttpContextAccessor httpContextAccessor
        ) : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
    {
    }

    public override Task<List<SalesBillConsumableViewModel>> GetAll(int clinicId, string clinicUserId)
    {
        // Every call throws, so this service cannot list consumables for a whole clinic.
        throw new Exception("you're not allowed to call this function");
    }

    public override async Task<SalesBillConsumableViewModel?> Insert(SalesBillConsumableViewModel model, int clinicId, string clinicUserId)
    {
        try
        {
            // The target bill must belong to the same clinic; otherwise null is returned and
            // nothing is added or saved.
            var anySaleBill = await db.SalesBills.AnyAsync(s => s.SalesBillId == model.SalesBillId && s.ClinicId == clinicId);

            if (!anySaleBill)
            {
                return null;
            }

            var consumable = Mapper.Map<SalesBillConsumable>(model);

            consumable.ClinicId = clinicId;
            consumable.CreatedDate = DateTime.UtcNow;
            consumable.CreatedId = clinicUserId;
            consumable.Code = await NextCode(clinicId);

            db.SalesBillConsumables.Add(consumable);

            await db.SaveChangesAsync();

            // The record is reloaded through GetById so the caller gets the same view model the
            // read path builds, using the key that SaveChangesAsync assigned.
            return await GetById(consumable.SalesBillConsumableId, clinicId, clinicUserId);

        }
        catch (Exception x)
        {
            await LogError(x, model);
            return null;
        }
    }

    public override async Task<SalesBillConsumableViewModel?> Edit(SalesBillConsumableViewModel model, int clinicId, string clinicUserId)
    {
        // Without an id there is nothing to match, so null is returned before any database work.
        if (!model.SalesBillConsumableId.HasValue)
        {
            return null;
        }

        try
        {
            // A null from the base edit is passed straight through; otherwise the edited record is
            // read back by id.
            return await base.Edit(model, clinicId, clinicUserId) == null ? null :
                await GetById(model.SalesBillConsumableId.Value, clinicId, clinicUserId);

        }
        catch (Exception x)
        {
            await LogError(x, model);
            return null;
        }
    }

    public override async Task<bool> Delete(int id, int clinicId, string clinicUserId)
    {

        try
        {
            var consumable = await GetById(id, clinicId);

            // Consumables tied to a sales bill item are rejected here, so only manually added ones
            // can be deleted through this method.
            if (consumable == null || consumable.SalesBillItemId.HasValue)
            {
                return false;
            }

            db.SalesBillConsumables.Remove(consumable);

            await db.SaveChangesAsync();

            return true;

        }
        catch (Exception x)
        {
            await LogError(x, id);
            return false;
        }
    }


    /// <summary>
    /// Loads the bill with its consumables and its items plus each item's drug unit, so prices are
    /// computed from the loaded data without further queries.
    /// </summary>
    public async Task<bool> UpdatePrices(int salesBillId)
    {
        try
        {
            var salesBill = await db.SalesBills
                .Include(s => s.SalesBillConsumable)
                .Include(s => s.SalesBillItem)
                .ThenInclude(i => i.DrugUnit)
                .FirstOrDefaultAsync(s => s.SalesBillId == salesBillId);

            if (salesBill == null)
            {
                return false;
            }

            var drugConsumables = salesBill.SalesBillConsumable.Where(c => c.SalesBillItemId.HasValue);

            foreach (var consumable in drugConsumables)
            {
                var item = salesBill.SalesBillItem.FirstOrDefault(i => i.SalesBillItemId == consumable.SalesBillItemId);

                if (item != null && item.DrugUnit?.Cost != null)
                {
                    // Price is the unit cost times the item count, for example cost 2.5 and count
                    // 4 give 10. A consumable whose item or cost is missing keeps its old price.
                    consumable.Price = (float)item.DrugUnit.Cost.Value * item.Count;
                }
            }

            await db.SaveChangesAsync();

            return true;
        }
        catch (Exception x)
        {
            await LogError(x, salesBillId);
            return false;
        }
    }

    /// <summary>
    /// Only adds the new row to the context without saving, so the caller must call SaveChanges.
    /// The code is supplied by the caller, not generated here.
    /// </summary>
    internal static async Task CreateForSalesBillItem(HealthyPlusContext db,
        SalesBillItem item,
        int clinicId,
        string clinicUserId,
        int code)
    {
        var drug = await db.Drugs
            .FirstOrDefaultAsync(s => s.DrugId == item.DrugId && s.ClinicId == clinicId);

        var drugUnit = await db.DrugUnits
                .Include(s => s.Unit)
                .FirstOrDefaultAsync(s => s.DrugUnitId == item.DrugUnitId);


        // A missing drug unit or cost gives 0, so the price becomes 0. Title stays null when the
        // drug is not found in this clinic.
        float cost = (float)(drugUnit?.Cost).GetValueOrDefault();

        var model = new SalesBillConsumable()
        {
            SalesBillItemId = item.SalesBillItemId,
            SalesBillId = item.SalesBillId,
            ClinicId = clinicId,
            CreatedId = clinicUserId,
            CreatedDate = DateTime.UtcNow,
            Code = code,
            Price = cost * item.Count,
            Title = drug?.Name,
        };

        await db.SalesBillConsumables.AddAsync(model);
    }
}
