/*
 * Manages stock-outcoming documents, which record stock going out of a clinic stock, together with
 * their item rows, all scoped to one clinic. Insert, Edit and Delete each run inside a database
 * transaction. Each first calls CheckClinicUserClinicStock so the user's access to the target
 * stock is checked before anything is written. Insert and Edit finish by re-reading the document
 * through GetById, so callers get the same projected shape that reads return. Search lists
 * documents and TotalWithdrawals lists individual item rows, each filtered by date, stock and
 * classification and paged with a total count. Every public method catches its own exceptions,
 * logs them and returns null or false.
 */
using AutoMapper;
using Chronicle.Services;
using ClinicModel.StockTransactionSection;
using ClinicService.DrugSection.Helper;
using ClinicService.ClinicSection;
using ClinicService.ClinicUserSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Helpers;
using HealthyPlusCore.Models;
using HealthyPlusModel;
using HealthyPlusModel.StockTransactionSection;

namespace ClinicService.StockTransactionSection;

public class StockOutcomingService : BaseBusinessService<StockOutcoming, StockOutcomingViewModel>,
    IStockOutcomingService
{
    #region Helper

    /// <summary>
    /// Used only inside the GetById projection to shape each item's drug details.
    /// </summary>
    private readonly IDrugHelper _drugHelper;
    /// <summary>
    /// Used by Search to decide whether creator and modifier details appear in each row.
    /// </summary>
    private readonly IClinicUserService _clinicUserService;

    public StockOutcomingService(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IMapper mapper,
        IDrugHelper drugHelper, IClinicUserService clinicUserService, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor) : base(
        db, externalLogService, mapper, errorLogger, httpContextAccessor)
    {
        _drugHelper = drugHelper;
        _clinicUserService = clinicUserService;
    }

    #endregion

    #region Get

    /// <summary>
    /// Listing every document for a clinic is blocked here, so paged access goes through Search.
    /// </summary>
    public override Task<List<StockOutcomingViewModel>> GetAll(int clinicId, string clinicUserId)
    {
        throw new Exception("you're not allowed to call this function");
    }

    /// <summary>
    /// Returns an anonymous projection, not the entity. TotalAfterDiscount is always 0 and
    /// StockOutcomingItem_Delete is always an empty list, so the result has the fields an edit form
    /// sends back to Edit. A missing record and a failed query both return null.
    /// </summary>
    public async Task<object?> GetById(int id, int clinicId, string clinicUserId)
    {
        try
        {
            var item = await db.StockOutcomings.Include(s => s.StockOutcomingItem).ThenInclude(s => s.Drug)
                .ThenInclude(s => s.DrugUnit).ThenInclude(s => s.Unit)
                .Where(s => s.ClinicId == clinicId && s.StockOutcomingId == id)
                .Select(s => new
                {
                    s.StockOutcomingId,
                    s.ClinicStockId,
                    s.Code,
                    s.Notes,
                    TotalAfterDiscount = 0,
                    StockOutcomingItem = s.StockOutcomingItem.Select(m => new
                    {
                        m.StockOutcomingItemId,
                        m.Code,
                        m.DrugId,
                        m.DrugUnitId,
                        m.Count,
                        m.Notes,
                        m.ExpirationDate,
                        Drug = _drugHelper.SelectDrugDetails(m.Drug),
                    }),
                    StockOutcomingItem_Delete = new List<object>(),
                })
                .FirstOrDefaultAsync();
            if (item == null) return null;
            return item;
        }
        catch (Exception ex)
        {
            await LogError(ex, id);
            return null;
        }
    }

    #endregion

    #region Change

    public async Task<object?> Insert(StockOutcomingViewModel model, int clinicId, string clinicUserId)
    {
        // The transaction is disposed when the method exits. Any exception before CommitAsync is
        // rolled back in the catch block.
        using var transaction = db.Database.BeginTransaction();
        try
        {
            // Checks the target stock for this user before any entity is built.
            await CheckClinicUserClinicStock(model.ClinicStockId, clinicUserId);
            var outcome = Mapper.Map<StockOutcoming>(model);
            outcome.ClinicId = clinicId;
            outcome.CreatedDate = DateTime.UtcNow;
            outcome.CreatedId = clinicUserId;
            // The document code and the item codes come from separate NextCode calls, one for each
            // entity type.
            outcome.Code = await NextCode(clinicId);
            outcome.StockOutcomingItem = new List<StockOutcomingItem>();
            int i = 0;
            // Item codes come from one NextCode call plus a running offset. If NextCode returns 40
            // and three items are sent, they get 40, 41 and 42.
            var code = await NextCode<StockOutcomingItem>(clinicId);
            if (model.StockOutcomingItem != null && model.StockOutcomingItem.Count > 0)
                foreach (var item in model.StockOutcomingItem)
                {
                    var inItem = Mapper.Map<StockOutcomingItem>(item);
                    inItem.ClinicId = clinicId;
                    // The StockOutcoming navigation set two lines below links each item to its
                    // parent in the same graph, so a single AddAsync and SaveChangesAsync insert
                    // the parent and its items together.
                    inItem.StockOutcomingId = outcome.StockOutcomingId;
                    inItem.CreatedDate = DateTime.UtcNow;
                    inItem.CreatedId = clinicUserId;
                    inItem.Code = code + i;
                    inItem.StockOutcoming = outcome;
                    outcome.StockOutcomingItem.Add(inItem);

                    i++;
                }

            await db.StockOutcomings.AddAsync(outcome);
            await db.SaveChangesAsync();
            await transaction.CommitAsync();
            // The re-read happens after commit. If it fails it returns null, but the insert stays
            // in place.
            return await GetById(outcome.StockOutcomingId, clinicId, clinicUserId);
        }
        catch (Exception ex)
        {
            await transaction.RollbackAsync();
            await LogError(ex, model);
            return null;
        }
    }

    public async Task<object?> Edit(StockOutcomingViewModel model, int clinicId, string clinicUserId)
    {
        using var transaction = db.Database.BeginTransaction();
        try
        {
            await CheckClinicUserClinicStock(model.ClinicStockId, clinicUserId);
            // These names are added to skipedProperty before base.Edit so that the base edit
            // leaves both collections alone. The items are then handled one by one in this method.
            skipedProperty.AddRange(["StockOutcomingItem", "StockOutcomingItem_Delete"]);
            var outcome = await base.Edit(model, clinicId, clinicUserId);
            // A missing result or id raises an exception, so the catch block rolls back anything
            // the base edit changed.
            if (outcome == null || !outcome.StockOutcomingId.HasValue)
                throw new Exception("Error in Base edit of Stock Outcoming");
            if (model.StockOutcomingItem != null && model.StockOutcomingItem.Count > 0)
                foreach (var item in model.StockOutcomingItem)
                {
                    // Looks up the item by id, clinic and parent document. An id from another
                    // document or clinic is not found and is treated as a new item.
                    var inItem =
                        await db.StockOutcomingItems.FirstOrDefaultAsync(s =>
                            s.ClinicId == clinicId && s.StockOutcomingId == outcome.StockOutcomingId &&
                            s.StockOutcomingItemId == item.StockOutcomingItemId);
                    if (inItem == null)
                    {
                        inItem = Mapper.Map<StockOutcomingItem>(item);
                        inItem.ClinicId = clinicId;
                        inItem.StockOutcomingId = outcome.StockOutcomingId.Value;
                        // Unlike Insert, each new item asks NextCode for its own code. It is saved
                        // right away, before the loop moves on to the next item.
                        inItem.Code = await NextCode<StockOutcomingItem>(clinicId);
                        inItem.CreatedId = clinicUserId;
                        inItem.CreatedDate = DateTime.UtcNow;
                        db.StockOutcomingItems.Add(inItem);
                        await db.SaveChangesAsync();
                    }
                    else
                    {
                        // Existing items are tracked entities here, so these assignments are
                        // written by the SaveChangesAsync after the delete loop. Code and the
                        // created fields are left unchanged.
                        inItem.DrugId = item.DrugId;
                        inItem.DrugUnitId = item.DrugUnitId;
                        inItem.Count = item.Count;
                        inItem.Notes = item.Notes;
                        inItem.ExpirationDate = item.ExpirationDate;
                        inItem.ModifiedId = clinicUserId;
                        inItem.ModifiedDate = DateTime.UtcNow;
                    }
                }

            if (model.StockOutcomingItem_Delete != null && model.StockOutcomingItem_Delete.Count > 0)
                foreach (var item in model.StockOutcomingItem_Delete)
                {
                    // Deletion ids are matched only against items of this document in this clinic.
                    // Ids that do not match are skipped without an error.
                    var inItem =
                        await db.StockOutcomingItems.FirstOrDefaultAsync(s =>
                            s.ClinicId == clinicId && s.StockOutcomingId == outcome.StockOutcomingId &&
                            s.StockOutcomingItemId == item);
                    if (inItem != null) db.StockOutcomingItems.Remove(inItem);
                }

            await db.SaveChangesAsync();
            await transaction.CommitAsync();
            return await GetById(outcome.StockOutcomingId.Value, clinicId, clinicUserId);
        }
        catch (Exception ex)
        {
            await transaction.RollbackAsync();
            await LogError(ex, model);
            return null;
        }
    }


    public async Task<bool> Delete(int id, int clinicId, string clinicUserId)
    {
        using var transaction = db.Database.BeginTransaction();
        try
        {
            // The two-argument GetById returns a StockOutcoming entity, not the projected object
            // from the three-argument overload. That is why the code can read ClinicStockId from
            // it and pass it to Remove.
            var data = await GetById(id, clinicId);
            if (data == null) return false;
            await CheckClinicUserClinicStock(data.ClinicStockId, clinicUserId);
            // Child items are removed explicitly in the same SaveChangesAsync as the parent, so
            // both deletions commit or roll back together.
            var list = await db.StockOutcomingItems.Where(s => s.ClinicId == clinicId && s.StockOutcomingId == id)
                .ToListAsync();
            db.StockOutcomingItems.RemoveRange(list);
            db.StockOutcomings.Remove(data);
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
    }

    #endregion

    public async Task<SearchResponseViewModel?> Search(StockOutcomingSearchModel model, int clinicId,
        string clinicUserId)
    {
        try
        {
            // With no stocks given, the search covers every stock the user is assigned to. With
            // stocks given, the list is checked against the user first.
            if (model.ClinicStockList == null || model.ClinicStockList.Count == 0)
            {
                model.ClinicStockList = await GetClinicUserStocks(clinicUserId);
            }
            else
            {
                await CheckClinicUserClinicStock(model.ClinicStockList, clinicUserId);
            }

            // Widens the range to cover whole days. For example, From 5 March 14:20 becomes 5
            // March 00:00:00, and To 7 March becomes 7 March 23:59:59.
            model.OutcomingDateFrom = DateTimeHelper.ChangeTime(model.OutcomingDateFrom, 0, 0, 0, 0);
            model.OutcomingDateTo = DateTimeHelper.ChangeTime(model.OutcomingDateTo, 23, 59, 59, 0);
            // Checked once before the query runs. The resulting bool is captured in the projection
            // below and decides whether User is filled in or left null for every row.
            bool showUser = await _clinicUserService.CheckPermission(clinicUserId, clinicId, PartTypeEnum.Stock,
                PermissionTypeEnum.ClinicStockOutcomeUser);
            // A null filter value means that condition is skipped. A non-null but empty
            // StockDocumentClassificationList matches no rows. Documents without a classification
            // are excluded whenever a classification list is given. The Code comparison is cast to
            // int? so it can be compared with the nullable model.Code.
            var temp = db.StockOutcomings.Include(s => s.StockDocumentClassification).Include(s => s.ClinicStock)
                .Where(s => s.ClinicId == clinicId && (string.IsNullOrEmpty(model.Notes) ||
                                                       (s.Notes != null && s.Notes.Contains(model.Notes))) &&
                            (model.ClinicStockList == null || model.ClinicStockList.Contains(s.ClinicStockId)) &&
                            (model.Code == null || (int?)s.Code == model.Code) &&
                            (model.StockDocumentClassificationList == null ||
                             (s.StockDocumentClassificationId != null &&
                              model.StockDocumentClassificationList.Contains(s.StockDocumentClassificationId.Value))) &&
                            (model.OutcomingDateFrom == default || s.OutcomingDate >= model.OutcomingDateFrom) &&
                            (model.OutcomingDateTo == default || s.OutcomingDate <= model.OutcomingDateTo))
                .Select(s => new
                {
                    s.StockOutcomingId,
                    s.ClinicStockId,
                    s.Notes,
                    s.Code,
                    StockCode = s.ClinicStock.Code,
                    StockName = s.ClinicStock.Name,
                    s.OutcomingDate,
                    s.StockDocumentClassificationId,
                    StockDocumentClassification = s.StockDocumentClassification != null
                        ? s.StockDocumentClassification.Name
                        : null,
                    User = showUser
                        ? new
                        {
                            CreatedDate = s.CreatedDate,
                            CreatedName = s.Created.Name,
                            ModifiedDate = s.ModifiedDate,
                            ModifiedName = s.Modified == null ? null : s.Modified.Name
                        }
                        : null,
                })
                .AsNoTracking().OrderByDescending(s => s.OutcomingDate);
            // Total counts every matching row before paging, so a client can work out the number
            // of pages while Data holds only the requested slice.
            var query = new SearchResponseViewModel();
            query.Total = await temp.CountAsync();

            // Paging comes after the descending date sort. Skip 20 with Take 10 returns the 21st
            // to 30th most recent documents.
            query.Data = await temp
                .Skip(model.Skip).Take(model.Take)
                .ToListAsync();
            return query;
        }
        catch (Exception ex)
        {
            await LogError(ex, model);
            return null;
        }
    }


    /// <summary>
    /// Lists individual item rows rather than whole documents. The date, stock and classification
    /// filters are applied through each item's parent document.
    /// </summary>
    public async Task<SearchResponseViewModel?> TotalWithdrawals(TotalWithdrawalsSearchModel model, int clinicId,
        string clinicUserId)
    {
        try
        {
            // Follows the same stock-scoping rule as Search: an empty list is filled from the
            // user's stocks, and a given list is checked first.
            if (model.ClinicStockList == null || model.ClinicStockList.Count == 0)
            {
                model.ClinicStockList = await GetClinicUserStocks(clinicUserId);
            }
            else
            {
                await CheckClinicUserClinicStock(model.ClinicStockList, clinicUserId);
            }

            // Widens the range to whole days, as in Search.
            model.OutcomingDateFrom = DateTimeHelper.ChangeTime(model.OutcomingDateFrom, 0, 0, 0, 0);
            model.OutcomingDateTo = DateTimeHelper.ChangeTime(model.OutcomingDateTo, 23, 59, 59, 0);
            // There is no Notes, Code or showUser filter here, so creator and modifier details are
            // never included. A null ClassificationList means no classification filter, while an
            // empty one matches nothing.
            var temp = db.StockOutcomingItems
                .Include(s => s.StockOutcoming).ThenInclude(s => s.StockDocumentClassification)
                .Include(s => s.StockOutcoming).ThenInclude(s => s.ClinicStock)
                .Include(s => s.Drug)
                .Include(s => s.DrugUnit).ThenInclude(s => s.Unit)
                .Where(s => s.ClinicId == clinicId &&
                            (model.OutcomingDateFrom == default ||
                             s.StockOutcoming.OutcomingDate >= model.OutcomingDateFrom) &&
                            (model.OutcomingDateTo == default ||
                             s.StockOutcoming.OutcomingDate <= model.OutcomingDateTo) &&
                            (model.ClinicStockList == null ||
                             model.ClinicStockList.Contains(s.StockOutcoming.ClinicStockId)) &&
                            (model.ClassificationList == null ||
                             (s.StockOutcoming.StockDocumentClassificationId != null &&
                              model.ClassificationList.Contains(s.StockOutcoming.StockDocumentClassificationId.Value)))
                ).Select(s => new
                {
                    s.StockOutcoming.OutcomingDate,
                    DrugName = s.Drug.Name,
                    StockName = s.StockOutcoming.ClinicStock.Name,
                    s.Count,
                    UnitName = s.DrugUnit.Unit.Name,
                    s.ExpirationDate,
                    s.Code,
                    s.StockOutcoming.Notes,
                    Classification = s.StockOutcoming.StockDocumentClassification == null
                        ? null
                        : s.StockOutcoming.StockDocumentClassification.Name
                });
            // Total counts every item row that passes the filters, and Data holds one page of them
            // taken with the model's Skip and Take.
            var query = new SearchResponseViewModel();
            query.Total = await temp.CountAsync();

            query.Data = await temp
                .Skip(model.Skip).Take(model.Take)
                .ToListAsync();
            return query;
        }
        catch (Exception ex)
        {
            await LogError(ex, model);
            return null;
        }
    }
}
