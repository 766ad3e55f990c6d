/*
 * Manages stock incoming records and their item lines for one clinic, limited to the clinic stocks
 * a clinic user may reach. Insert, Edit and Delete each open a database transaction and check the
 * user against the affected clinic stock. They write the header and items, then commit. On any
 * exception they roll back, log, and return null or false. Insert and Edit end by calling GetById,
 * so callers get the same projected shape as a plain read. Search filters by the user's stocks,
 * notes, code, classification and an inclusive day range, then pages the newest incomings first.
 */
using AutoMapper;
using ClinicModel.StockTransactionSection;
using ClinicService.DrugSection.Helper;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using HealthyPlusCore.Helpers;
using HealthyPlusCore.Models;
using HealthyPlusModel.StockTransactionSection;
using HealthyPlusCommonHelper;
using Chronicle.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ClinicService.StockTransactionSection
{
    public class StockIncomingService : BaseBusinessService<HealthyPlusModel.StockTransactionSection.StockIncoming, ClinicModel.StockTransactionSection.StockIncomingViewModel>, IStockIncomingService
    {
        IDrugHelper _drugHelper;
        ClinicUserSection.IClinicUserService _clinicUserService;

        public StockIncomingService(HealthyPlusModel.HealthyPlusContext db, IExternalApiLoggingService externalLogService, IMapper mapper, IDrugHelper drugHelper, ClinicUserSection.IClinicUserService clinicUserService, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor) : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
            _drugHelper = drugHelper;
            _clinicUserService = clinicUserService;
        }

        /// <summary>
        /// Always throws, so a full unfiltered list is never produced; reads go through GetById or
        /// the paged Search.
        /// </summary>
        public override Task<List<StockIncomingViewModel>> GetAll(int clinicId, string? clinicUserId)
        {
            throw new Exception("you're not allowed to call this function");
        }

        public async Task<object> GetById(int id, int clinicId, string? clinicUserId = "")
        {
            try
            {
                // The query is filtered by both clinic and id, so an id from another clinic finds
                // nothing and the method returns null.
                var day = db.StockIncomings.Where(s => s.ClinicId == clinicId && s.StockIncomingId == id).Include(s => s.StockIncomingItem).ThenInclude(s => s.Drug).ThenInclude(s => s.DrugUnit).ThenInclude(s => s.Unit);
                // TotalAfterDiscount is always 0 in this projection, and StockIncomingItem_Delete
                // is always an empty list.
                var type = await day.Select(s => new
                {
                    s.StockIncomingId,
                    s.ClinicStockId,
                    s.Code,
                    s.Notes,
                    TotalAfterDiscount = 0,
                    StockIncomingItem = (from m in s.StockIncomingItem
                                         select new
                                         {
                                             m.StockIncomingItemId,
                                             m.Code,
                                             m.DrugId,
                                             m.DrugUnitId,
                                             m.Count,
                                             m.Notes,
                                             m.ExpirationDate,
                                             Drug = _drugHelper.SelectDrugDetails(m.Drug)
                                         }),
                    StockIncomingItem_Delete = new List<object>()
                }).FirstOrDefaultAsync();
                // The stock access check runs only after the record is found, because its
                // ClinicStockId is needed. Any exception it raises is caught below, logged, and
                // turned into a null result.
                if (type is not null)
                {
                    await CheckClinicUserClinicStock(type.ClinicStockId, clinicUserId);
                }
                return type is not null ? type as object : null;
            }
            catch (Exception ex)
            {
                await LogError(ex, id);
                return null;
            }
        }

        public async Task<object> Insert(ClinicModel.StockTransactionSection.StockIncomingViewModel model, int clinicId, string clinicUserId = "")
        {
            // Header and items are written by one SaveChangesAsync inside this transaction, so a
            // failure leaves neither behind.
            var transaction = db.Database.BeginTransaction();
            try
            {
                // The user is checked against the stock named in the request before anything is
                // mapped or saved.
                await CheckClinicUserClinicStock(model.ClinicStockId, clinicUserId);

                var income = Mapper.Map<HealthyPlusModel.StockTransactionSection.StockIncoming>(model);
                income.ClinicId = clinicId;
                income.CreatedDate = DateTime.UtcNow;
                income.CreatedId = clinicUserId;
                income.Code = await NextCode(clinicId);

                income.StockIncomingItem = new List<HealthyPlusModel.StockTransactionSection.StockIncomingItem>();
                int i = 0;
                // Item codes are taken once and then numbered in sequence. If NextCode returns 40
                // and three items are sent, they get codes 40, 41 and 42.
                int code = await NextCode<HealthyPlusModel.StockTransactionSection.StockIncomingItem>(clinicId);
                if (model.StockIncomingItem != null && model.StockIncomingItem.Count > 0)
                {
                    foreach (var item in model.StockIncomingItem)
                    {
                        var obj = Mapper.Map<HealthyPlusModel.StockTransactionSection.StockIncomingItem>(item);
                        obj.ClinicId = clinicId;
                        // The header has not been saved yet at this point. The navigation link set
                        // two lines below is what ties each item to its header when EF Core
                        // inserts them together.
                        obj.StockIncomingId = income.StockIncomingId;
                        obj.CreatedDate = DateTime.UtcNow;
                        obj.CreatedId = clinicUserId;
                        obj.Code = code + (i++);
                        obj.StockIncoming = income;
                        income.StockIncomingItem.Add(obj);
                    }
                }

                db.StockIncomings.Add(income);

                await db.SaveChangesAsync();
                await transaction.CommitAsync();

                // The record is read back through GetById, so the reply has the same shape and
                // access check as a normal read.
                return await GetById(income.StockIncomingId, clinicId, clinicUserId);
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

        public async Task<object> Edit(ClinicModel.StockTransactionSection.StockIncomingViewModel model, int clinicId, string clinicUserId = "")
        {
            var transaction = db.Database.BeginTransaction();
            try
            {
                // Edit checks access twice. This first check covers the stock the request wants to
                // use, and the next one covers the stock the stored record already belongs to.
                // Moving a record therefore needs rights on both stocks.
                await CheckClinicUserClinicStock(model.ClinicStockId, clinicUserId);

                // AsNoTracking keeps this lookup from attaching an entity that the base Edit will
                // later update.
                var current = await db.StockIncomings.AsNoTracking().FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.StockIncomingId == model.StockIncomingId);
                if (current != null)
                {
                    await CheckClinicUserClinicStock(current.ClinicStockId, clinicUserId);
                }

                //edit basic fields
                skipedProperty.AddRange(new[] { "StockIncomingItem", "StockIncomingItem_Delete" });
                // The item collections are added to the skipped properties, so the base Edit
                // changes only header fields and the items are handled below.
                var income = await base.Edit(model, clinicId, clinicUserId);

                if (income == null || !income.StockIncomingId.HasValue)
                {
                    throw new Exception("Error in Base Edit of Stock Incoming");
                }

                //edit child elements
                if (model.StockIncomingItem != null && model.StockIncomingItem.Count > 0)
                {
                    foreach (var item in model.StockIncomingItem)
                    {
                        // The item is looked up by clinic, incoming and item id together. An id
                        // that belongs to another incoming is not found, so that entry is added as
                        // a new item instead.
                        var obj = await db.StockIncomingItems.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.StockIncomingId == model.StockIncomingId && s.StockIncomingItemId == item.StockIncomingItemId);
                        if (obj == null)
                        {
                            obj = Mapper.Map<HealthyPlusModel.StockTransactionSection.StockIncomingItem>(item);
                            obj.ClinicId = clinicId;
                            obj.StockIncomingId = income.StockIncomingId.Value;
                            // Each new item is saved right away, before the loop reaches the next
                            // NextCode call.
                            obj.Code = await NextCode<HealthyPlusModel.StockTransactionSection.StockIncomingItem>(clinicId);
                            obj.CreatedId = clinicUserId;
                            obj.CreatedDate = DateTime.UtcNow;
                            db.StockIncomingItems.Add(obj);
                            await db.SaveChangesAsync();
                        }
                        else
                        {
                            // Only these fields of an existing item change. Its Code and creation
                            // data stay as they were. The entity is tracked, so the final
                            // SaveChangesAsync persists these edits.
                            obj.DrugId = item.DrugId;
                            obj.DrugUnitId = item.DrugUnitId;
                            obj.Count = item.Count;
                            obj.Notes = item.Notes;
                            obj.ExpirationDate = item.ExpirationDate;
                            obj.ModifiedId = clinicUserId;
                            obj.ModifiedDate = DateTime.UtcNow;
                        }
                    }
                }

                if (model.StockIncomingItem_Delete != null && model.StockIncomingItem_Delete.Count > 0)
                {
                    foreach (var item in model.StockIncomingItem_Delete)
                    {
                        // Delete ids are matched within this incoming only. Ids that are unknown
                        // or belong to other records are skipped quietly.
                        var obj = await db.StockIncomingItems.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.StockIncomingId == income.StockIncomingId && s.StockIncomingItemId == item);
                        if (obj != null)
                        {
                            db.StockIncomingItems.Remove(obj);
                        }
                    }
                }

                await db.SaveChangesAsync();
                await transaction.CommitAsync();

                // This check repeats the earlier guard on the id, so it normally passes and the
                // saved record is read back.
                if (!income.StockIncomingId.HasValue)
                {
                    return null;
                }

                return await GetById(income.StockIncomingId.Value, clinicId, clinicUserId);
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
        /// Returns false both when no record exists and when an exception occurs, so callers cannot
        /// tell the two apart.
        /// </summary>
        public async Task<bool> Delete(int id, int clinicId, string? clinicUserId)
        {
            var transaction = db.Database.BeginTransaction();
            try
            {
                var data = await db.StockIncomings.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.StockIncomingId == id);

                if (data is null)
                {
                    return false;
                }

                // Access is checked against the stock of the stored record, not against anything
                // the caller sends.
                await CheckClinicUserClinicStock(data.ClinicStockId, clinicUserId);

                // Items are removed explicitly together with the header in the same save, so no
                // item lines stay behind for a deleted incoming.
                var list = await db.StockIncomingItems.Where(s => s.ClinicId == clinicId && s.StockIncomingId == id).ToListAsync();

                db.StockIncomingItems.RemoveRange(list);
                db.StockIncomings.Remove(data);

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

        public async Task<SearchResponseViewModel> Search(StockIncomingSearchModel model, int clinicId, string? clinicUserId)
        {
            try
            {
                // With no stocks given, the search is limited to the stocks of the clinic user. A
                // given list is checked against the user's rights instead.
                if (model.ClinicStockList is null || model.ClinicStockList.Count == 0)
                {
                    model.ClinicStockList = await GetClinicUserStocks(clinicUserId);
                }
                else
                {
                    await CheckClinicUserClinicStock(model.ClinicStockList, clinicUserId);
                }

                // The range is widened to whole days. A From time of 10:30 becomes 00:00:00 of
                // that day, and a To time becomes 23:59:59, so incomings on both end days are
                // included.
                model.IncomingDateFrom = model.IncomingDateFrom.ChangeTime(0, 0, 0, 0);
                model.IncomingDateTo = model.IncomingDateTo.ChangeTime(23, 59, 59, 0);

                // Creator and modifier details are included only when the user has Show permission
                // on stock incomings. Otherwise User is null in each row.
                var showUser = await _clinicUserService.CheckPermission(clinicUserId, clinicId, HealthyPlusCore.Enums.Table.PartTypeEnum.StockIncoming, HealthyPlusCore.Enums.Table.PermissionTypeEnum.Show);

                // Each filter is skipped when its search value is null (for Notes, when it is
                // empty). A classification filter excludes incomings that have no classification.
                var day = db.StockIncomings.Include(s => s.StockDocumentClassification).Include(s => s.ClinicStock).Where(s =>
                    s.ClinicId == clinicId
                    && ((string.IsNullOrEmpty(model.Notes)) || (s.Notes != null && s.Notes.Contains(model.Notes)))
                    && (model.ClinicStockList == null || model.ClinicStockList.Contains(s.ClinicStockId))
                    && (model.Code == null || s.Code == model.Code)
                    && (model.StockDocumentClassificationList == null || (s.StockDocumentClassificationId != null && model.StockDocumentClassificationList.Contains((int)s.StockDocumentClassificationId)))
                    && (model.IncomingDateFrom == null || (s.IncomingDate >= model.IncomingDateFrom))
                    && (model.IncomingDateTo == null || (s.IncomingDate <= model.IncomingDateTo))
                );

                var type = day.AsNoTracking().Select(s => new
                {
                    s.StockIncomingId,
                    s.ClinicStockId,
                    s.Notes,
                    s.Code,
                    StockCode = s.ClinicStock.Code,
                    StockName = s.ClinicStock.Name,
                    s.IncomingDate,
                    s.StockDocumentClassificationId,
                    StockDocumentClassification = s.StockDocumentClassification == null ? null : s.StockDocumentClassification.Name,
                    User = showUser == true ? (new { CreatedDate = s.CreatedDate, CreatedName = s.Created.Name, ModifiedDate = s.ModifiedDate, ModifiedName = (s.Modified == null) ? null : s.Modified.Name }) : null
                }).OrderByDescending(s => s.IncomingDate);

                // Total counts every match before paging, while Data holds one page. With Skip 20
                // and Take 10, it returns matches 21 to 30, newest IncomingDate first.
                var res = new SearchResponseViewModel()
                {
                    Total = await type.CountAsync(),
                    Data = await type.Skip(model.Skip).Take(model.Take).ToListAsync()
                };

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
