/*
 * Stores a clinic's order requests and their drug line items, scoping every query and write to the
 * given clinic id. Insert, Edit and Delete each run inside one database transaction, roll back on
 * any exception, log it and return null or false instead of throwing. Insert and Edit mark each
 * referenced drug as locked and finish by re-reading the saved order through GetById, so callers
 * get the same projected shape as a plain read. Search returns one page of headers plus the total
 * count.
 */
using AutoMapper;
using ClinicModel.StockTransactionSection;
using ClinicService.DrugSection.Helper;
using Chronicle.Services;
using HealthyPlusCommonHelper;
using HealthyPlusModel;
using HealthyPlusModel.StockTransactionSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using HealthyPlusCore.Models;
using HealthyPlusCore.Helpers;
using ClinicModel.DrugSection;

namespace ClinicService.StockTransactionSection
{
    public class OrderRequestService : BaseBusinessService<OrderRequest, OrderRequestViewModel>, IOrderRequestService
    {
        /// <summary>
        /// Used only to shape the drug details inside GetById's projection.
        /// </summary>
        IDrugHelper _drugHelper;
        public OrderRequestService(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IMapper mapper,
            IDrugHelper drugHelper, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor) : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
            _drugHelper = drugHelper;
        }

        /// <summary>
        /// Listing every order is blocked here; Search is the paged alternative.
        /// </summary>
        public override Task<List<OrderRequestViewModel>> GetAll(int clinicId, string clinicUserId) => throw new Exception("you're not allowed to call this function");

        /// <summary>
        /// Returns an anonymous projection rather than a view model, or null both when the order is
        /// absent in this clinic and when the query fails, so callers cannot tell the two apart.
        /// </summary>
        public async Task<object> GetById(int id, int clinicId, string clinicUserId)
        {
            try
            {
                // SelectDrugDetails runs on each item's Drug, which the Include chain loads
                // together with its units. TotalAfterDiscount is always 0, and
                // OrderRequestItem_Delete is an empty list shaped like the id list that Edit
                // reads.
                var day = await db.OrderRequests
                    .Include(s => s.OrderRequestItem)
                        .ThenInclude(s => s.Drug)
                            .ThenInclude(s => s.DrugUnit)
                                .ThenInclude(s => s.Unit)
                    .Where(s => s.ClinicId == clinicId && s.OrderRequestId == id)
                    .Select(s => new
                    {
                        s.OrderRequestId,
                        s.Code,
                        s.Notes,
                        TotalAfterDiscount = 0,

                        OrderRequestItem = s.OrderRequestItem.Select(m => new
                        {
                            m.OrderRequestItemId,
                            m.Code,
                            m.DrugId,
                            m.DrugUnitId,
                            m.Count,
                            m.Notes,

                            Drug = _drugHelper.SelectDrugDetails(m.Drug)
                        }),

                        OrderRequestItem_Delete = new List<object>()
                    })
                    .FirstOrDefaultAsync();

                if (day == null)
                    return null;

                return day;
            }
            catch (Exception ex)
            {
                // Errors are logged with the requested id and then swallowed.
                await LogError(ex, id);
                return null;
            }
        }

        public async Task<object> Insert(OrderRequestViewModel model, int clinicId, string clinicUserId)
        {
            var transaction = db.Database.BeginTransaction();
            try
            {

                var order = Mapper.Map<OrderRequest>(model);


                order.ClinicId = clinicId;
                order.CreatedDate = DateTime.UtcNow;
                order.CreatedId = clinicUserId;
                // The header code is taken before the item codes are reserved.
                order.Code = await NextCode(clinicId);



                order.OrderRequestItem = new List<OrderRequestItem>();                
                int x = 0;
                // Item codes are one base value plus the item's position, so if nxt is 40, three
                // items get 40, 41 and 42.
                var nxt = await NextCode<OrderRequestItem>(clinicId);
                if (model.OrderRequestItem != null && model.OrderRequestItem.Count > 0)
                {
                    foreach (var item in model.OrderRequestItem)
                    {

                        var d = Mapper.Map<OrderRequestItem>(item);

                        d.ClinicId = clinicId;
                        // The order has not been saved yet at this point, so the d.OrderRequest
                        // navigation set below is what links the item to its parent.
                        d.OrderRequestId = order.OrderRequestId;
                        d.CreatedDate = DateTime.UtcNow;
                        d.CreatedId = clinicUserId;
                        d.Code = nxt + x;
                        d.OrderRequest = order;
                        
                        order.OrderRequestItem.Add(d);

                        // A drug id with no matching row is skipped silently. The lock flag is
                        // saved by the single SaveChangesAsync below, together with the order and
                        // its items.
                        var du = await db.Drugs.FirstOrDefaultAsync(s =>  s.DrugId == item.DrugId);
                        if (du != null) du.IsLock = true;

                        x++;
                    }
                }

                await db.OrderRequests.AddAsync(order);
                await db.SaveChangesAsync();

                await transaction.CommitAsync();

                // The re-read happens after the commit, so a failure in GetById yields null even
                // though the insert is already stored.
                return await GetById(order.OrderRequestId, clinicId, clinicUserId);
            }
            catch (Exception ex)
            {
                // Rollback undoes the order, its items and any drug locks together.
                await transaction.RollbackAsync();
                await LogError(ex, model);
                return null;
            }
            finally
            {
                transaction?.Dispose();
            }
        }

        /// <summary>
        /// Updates the header through base.Edit, then adds or updates the listed items, removes
        /// items by id, and commits everything in one transaction.
        /// </summary>
        public async Task<object> Edit(OrderRequestViewModel model, int clinicId, string clinicUserId)
        {
            var transaction = db.Database.BeginTransaction();
            try
            {
                // An early return leaves the transaction uncommitted; the finally block still
                // disposes it.
                if (model.OrderRequestId == null)
                    return null;

                // The returned value is only checked for null to confirm that the order exists in
                // this clinic.
                var day = await GetById(model.OrderRequestId.Value, clinicId);
                if (day == null)
                    return null;

                // The two item collections are listed in skipedProperty before base.Edit runs; the
                // loops below handle them.
                skipedProperty.AddRange(new string[] { "OrderRequestItem", "OrderRequestItem_Delete" });
                var order = await base.Edit(model, clinicId, clinicUserId);

                if (order == null || order.OrderRequestId == null)
                    throw new Exception("Error in Base Edit of Order Request");



                if (model.OrderRequestItem != null && model.OrderRequestItem.Count > 0)
                {
                    foreach (var item in model.OrderRequestItem)
                    {

                        // Matching also requires the same clinic and order, so an item id that is
                        // null or belongs to another order does not match and a new item is
                        // created.
                        var od = await db.OrderRequestItems.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.OrderRequestId == order.OrderRequestId && s.OrderRequestItemId == item.OrderRequestItemId);
                        if (od == null)
                        {
                            od = Mapper.Map<OrderRequestItem>(item);
                            od.ClinicId = clinicId;
                            od.OrderRequestId = order.OrderRequestId.Value;
                            // Each new item takes its own NextCode and is saved immediately,
                            // before the next item's NextCode call.
                            od.Code = await NextCode<OrderRequestItem>(clinicId);
                            od.CreatedId = clinicUserId;
                            od.CreatedDate = DateTime.UtcNow;

                            db.OrderRequestItems.Add(od);
                            await db.SaveChangesAsync();
                        }
                        else
                        {

                            // Only these fields change on an existing item; its Code and creation
                            // stamps are kept.
                            od.DrugId = item.DrugId;
                            od.DrugUnitId = item.DrugUnitId;
                            od.Count = item.Count;
                            od.Notes = item.Notes;
                            od.ModifiedId = clinicUserId;
                            od.ModifiedDate = DateTime.UtcNow;

                            await db.SaveChangesAsync();
                        }

                        // Locks the drug for both new and updated items, as Insert does.
                        var du = await db.Drugs.FirstOrDefaultAsync(s => s.DrugId == item.DrugId);
                        if (du != null) du.IsLock = true;
                    }
                }

                if (model.OrderRequestItem_Delete != null && model.OrderRequestItem_Delete.Count > 0)
                {
                    foreach (var item in model.OrderRequestItem_Delete)
                    {

                        // Each entry in the delete list is an OrderRequestItemId; ids not found
                        // for this clinic and order are ignored.
                        var x = await db.OrderRequestItems.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.OrderRequestId == order.OrderRequestId && s.OrderRequestItemId == item);
                        if (x != null)
                        {
                            db.OrderRequestItems.Remove(x);
                        }
                    }
                }

                // Saves the removals and the drug locks still pending from the loops above.
                await db.SaveChangesAsync();
                await transaction.CommitAsync();

                return await GetById(order.OrderRequestId.Value, clinicId, clinicUserId);
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                await LogError(ex, model);
                return null;
            }
            finally
            {
                transaction?.Dispose();
            }
        }

        /// <summary>
        /// Returns true only when the order and all its items were removed and the transaction
        /// committed.
        /// </summary>
        public async Task<bool> Delete(int id, int clinicId, string clinicUserId)
        {
            var transaction = db.Database.BeginTransaction();
            try
            {
                var data = await GetById(id, clinicId);

                if (data == null)
                    return false;

                // Items are loaded and removed explicitly so they go out in the same
                // SaveChangesAsync as their parent order.
                var det = await db.OrderRequestItems
                    .Where(s => s.ClinicId == clinicId && s.OrderRequestId == id)
                    .ToListAsync();

                db.OrderRequestItems.RemoveRange(det);

                // The value returned by the two-argument GetById is passed to Remove as the order
                // entity.
                db.OrderRequests.Remove(data);

                await db.SaveChangesAsync();
                await transaction.CommitAsync();
                return true;
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                await LogError(ex, id);
                return false;
            }
            finally
            {
                transaction?.Dispose();
            }
        }
        

        /// <summary>
        /// Returns null on failure; otherwise returns one page of mapped headers along with the
        /// count of all matching rows.
        /// </summary>
        public async Task<SearchResponseViewModel> Search(OrderRequestSearchModel model, int clinicId, string clinicUserId)
        {
            try
            {
                // These calls set the times to 0:00:00 and 23:59:59, so a from/to date range
                // covers both whole days.
                model.ReleaseDateFrom = DateTimeHelper.ChangeTime(model.ReleaseDateFrom, 0, 0, 0);
                model.ReleaseDateTo = DateTimeHelper.ChangeTime(model.ReleaseDateTo, 23, 59, 59);

                // Each filter applies only when its model value is set. A Notes filter also
                // excludes orders whose Notes are empty. Rows are newest first by ReleaseDate.
                var qurey = db.OrderRequests.AsNoTracking().Where(s => s.ClinicId == clinicId
                    && (string.IsNullOrEmpty(model.Notes) || (!string.IsNullOrEmpty(s.Notes) && s.Notes.Contains(model.Notes)))
                    && (model.Code == null || s.Code == model.Code)&& (model.ReleaseDateFrom == null || s.ReleaseDate >= model.ReleaseDateFrom)
                    && (model.ReleaseDateTo == null || s.ReleaseDate <= model.ReleaseDateTo)                    
                    ).OrderByDescending(s => s.ReleaseDate);

                var res = new SearchResponseViewModel();
                // The count covers every match, not just the page, so with 35 matches, Skip 20 and
                // Take 10, Total is 35 and rows 21 to 30 are returned.
                res.Total = await qurey.CountAsync();
                res.Data = Mapper.Map<List<OrderRequestViewModel>>(await qurey.Skip(model.Skip).Take(model.Take).ToListAsync());


                return res;
            }
            catch (Exception ex)
            {
                await LogError(ex, model);
                return null;
            }
        }
    }
}
