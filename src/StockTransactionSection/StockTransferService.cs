/*
 * Creates, edits, deletes and searches stock transfers between clinic stocks, and lets the
 * receiving clinic view and set the status of transfers addressed to it. Insert, Edit and Delete
 * each run inside a database transaction; on any exception they roll back, log, and return null or
 * false instead of throwing. Insert and Edit check the caller's access to the source stock, read
 * the clinic's stock transaction config, and run an overdraft check per item unless overdraft is
 * enabled. After committing, both reload the result through GetById, so callers get one projected
 * shape. Rows are matched to the sending clinic by ClinicId and to the receiving clinic by
 * ToClinicId.
 */
using AutoMapper;
using Chronicle.Services;
using ClinicModel.ClinicSection;
using ClinicModel.StockTransactionSection;
using ClinicService.ClinicUserSection;
using ClinicService.DrugSection.Helper;
using ClinicService.StockTransactionSection.Helper;
using HealthyPlusCommonHelper;
using HealthyPlusCore.Enums;
using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Helpers;
using HealthyPlusCore.Models;
using HealthyPlusCore.Models.ClinicSection.ClinicConfig;
using HealthyPlusModel;
using HealthyPlusModel.StockTransactionSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;


namespace ClinicService.StockTransactionSection
{
    /// <summary>
    /// The generic arguments pair the StockTransfer entity with StockTransferViewModel; Edit
    /// delegates the header update to base.Edit with that pairing.
    /// </summary>
    public class StockTransferService : BaseBusinessService<StockTransfer, StockTransferViewModel>, IStockTransferService
    {

        /// <summary>
        /// Used only inside read projections, to shape each item's drug details.
        /// </summary>
        private IDrugHelper _drugHelper;
        /// <summary>
        /// Supplies the StopOverdraft checks that Insert and Edit run per item when the clinic
        /// config disallows overdraft.
        /// </summary>
        private IStockTransactionHelper _stockTransactionHelper;
        /// <summary>
        /// Used by Search to decide whether creator and modifier details are included.
        /// </summary>
        private readonly IClinicUserService _clinicUserService;

        public StockTransferService(HealthyPlusContext db,
            IExternalApiLoggingService externalLogService, IMapper mapper, IDrugHelper drugHelper
            , IStockTransactionHelper stockTransactionHelper, IClinicUserService clinicUserService
            , IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor) : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
            _drugHelper = drugHelper;
            _stockTransactionHelper = stockTransactionHelper;
            _clinicUserService = clinicUserService;
        }



        /// <summary>
        /// Looks up a transfer owned by clinicId and projects it with its items. TotalAfterDiscount
        /// is always 0 and StockTransferItem_Delete is always an empty list. It returns null when
        /// no row matches, or after logging when the query throws.
        /// </summary>
        public async Task<object> GetById(int id, int clinicId, string clinicUserId)
        {
            try
            {
                return await db.StockTransfers
                    .Include(s => s.StockTransferItem)
                    .ThenInclude(s => s.Drug)
                    .ThenInclude(s => s.DrugUnit)
                    .ThenInclude(s => s.Unit)
                    .Where(s => s.ClinicId == clinicId && s.StockTransferId == id)
                    .Select(s => new
                    {
                        s.StockTransferId,
                        s.Code,
                        s.Notes,
                        TotalAfterDiscount = 0,
                        s.FromClinicStockId,
                        s.ToClinicStockId,
                        s.Type,
                        s.ToClinicId,
                        StockTransferItem = s.StockTransferItem.Select(m => new
                        {
                            m.StockTransferItemId,
                            m.Code,
                            m.DrugId,
                            m.DrugUnitId,
                            m.Count,
                            m.Notes,
                            m.ExpirationDate,
                            Drug = _drugHelper.SelectDrugDetails(m.Drug)
                        }),
                        StockTransferItem_Delete = new List<object>()
                    }).FirstOrDefaultAsync();
            }
            catch (Exception e)
            {
                await LogError(e, id);
                return null;
            }
        }


        /// <summary>
        /// The header is saved before its items so that its generated StockTransferId exists when
        /// each item row is written.
        /// </summary>
        public async Task<object> Insert(StockTransferViewModel model, int clinicId, string clinicUserId)
        {
            // The transaction is opened outside the try, so every failure inside it, including the
            // access check, rolls back all rows this call has written.
            var transaction = db.Database.BeginTransaction();
            try
            {
                // Runs before anything is written, so a refused source stock leaves nothing to
                // undo.
                await CheckClinicUserClinicStock(model.FromClinicStockId, clinicUserId);
                StockTransactionConfig config = await ClinicConfig<StockTransactionConfig>(clinicId, ClinicConfigTypeEnum.StockTransaction);
                StockTransfer db_model = Mapper.Map<StockTransfer>(model);
                db_model = await Set4C(db_model, clinicId, clinicUserId);
                // The mapped item collection is replaced with an empty list, so mapped children
                // are not inserted with the header; each item is added separately below with its
                // own code and audit fields.
                db_model.StockTransferItem = new List<StockTransferItem>();

                //if the type is Transfer there is no aprovement needed
                if (model.Type == TransferTypeEnum.Transfer)
                {
                    // A plain Transfer starts as Approved; every other type starts as Pinding and
                    // waits for the receiving clinic to set its status through
                    // ChangeStockTransferStatus.
                    db_model.Status = TransferStatusEnum.Approved;
                }
                else 
                {
                    db_model.Status = TransferStatusEnum.Pinding;
                }

                await db.StockTransfers.AddAsync(db_model);
                // This save assigns db_model.StockTransferId, which the item loop then uses as the
                // foreign key.
                await db.SaveChangesAsync();
                if (model.StockTransferItem != null && model.StockTransferItem.Count > 0)
                {
                    //At any request we should check that if there is enough from this drug to request.
                    foreach (StockTransferItemViewModel item in model.StockTransferItem)
                    {
                        //if the store does not support overdraw then check above the drug
                        if (!config.EnableOverdraftForStockTransfer)
                        {
                            // Checks the item against the source stock. If it throws, the catch
                            // rolls back the header and any items already saved.
                            await _stockTransactionHelper.StopOverdraft<StockTransferItemViewModel, StockTransferItem>(item, clinicId, model.FromClinicStockId);
                        }

                        StockTransferItem db_item = Mapper.Map<StockTransferItem>(item);
                        db_item.ClinicId = clinicId;
                        db_item.StockTransferId = db_model.StockTransferId;
                        db_item.CreatedDate = DateTime.UtcNow;
                        db_item.CreatedId = clinicUserId;
                        // Each item gets its own code within the clinic. The save after each item
                        // writes rows one at a time, still inside the same transaction.
                        db_item.Code = await NextCode<StockTransferItem>(clinicId);
                        await db.StockTransferItems.AddAsync(db_item);
                        await db.SaveChangesAsync();
                    }
                }
                await db.SaveChangesAsync();
                await transaction.CommitAsync();

                // The reload happens after commit. If it fails, the caller gets null even though
                // the transfer is already stored.
                return await GetById(db_model.StockTransferId, clinicId, clinicUserId);
            }
            catch (Exception ex)
            {
                // Undoes the header and any items saved before the failure.
                await transaction.RollbackAsync();
                await LogError(ex, model);
                return null;
            }
            finally
            {
                if (transaction is not null)
                    transaction.Dispose();
            }
        }



        /// <summary>
        /// Without a StockTransferId, this returns null before opening a transaction.
        /// </summary>
        public async Task<object> Edit(StockTransferViewModel model, int clinicId, string clinicUserId)
        {
            if (!model.StockTransferId.HasValue)
                return null;

            var transaction = db.Database.BeginTransaction();
            try
            {
                StockTransactionConfig config = await ClinicConfig<StockTransactionConfig>(clinicId, ClinicConfigTypeEnum.StockTransaction);
                await CheckClinicUserClinicStock(model.FromClinicStockId, clinicUserId);


                //can't edit it if it's approved
                StockTransfer transfer = await db.StockTransfers
                    .FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.StockTransferId == model.StockTransferId)
                        ?? throw new Exception("Stock Transfer not found");

                // Only an Approved ExternalRequest is locked. An Approved transfer of type
                // Transfer can still be edited, and so can its items.
                if (transfer.Status == TransferStatusEnum.Approved && transfer.Type == TransferTypeEnum.ExternalRequest)
                {
                    throw new Exception("Can't edit a transfer that has been Approved or Rejected.");
                }
                // Editing a rejected ExternalRequest sends it back to Pinding. For example, a
                // request with Status Rejected that is edited is saved with Status Pinding,
                // whatever status the model carried.
                if(transfer.Status == TransferStatusEnum.Rejected && transfer.Type == TransferTypeEnum.ExternalRequest)
                {
                    model.Status = TransferStatusEnum.Pinding;
                }

                // Excludes both item collections from base.Edit, so it updates only header fields;
                // items are added, updated and removed by hand below.
                skipedProperty.AddRange(new List<string> { nameof(model.StockTransferItem), nameof(model.StockTransferItem_Delete) });
                StockTransferViewModel model_db = await base.Edit(model, clinicId, clinicUserId) ?? throw new Exception("Error in base edit of Stock Transfer");
                if (model.StockTransferItem != null && model.StockTransferItem.Count > 0)
                {
                    foreach (StockTransferItemViewModel item in model.StockTransferItem)
                    {
                        // Matching is scoped by clinic and transfer. An item id that belongs to
                        // another transfer, or a null id, finds no row and is inserted as a new
                        // item.
                        StockTransferItem db_item = await db.StockTransferItems.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.StockTransferId == model.StockTransferId && s.StockTransferItemId == item.StockTransferItemId);
                        if (db_item == null)
                        {
                            //if the store does not support overdraw then check above the drug
                            if (!config.EnableOverdraftForStockTransfer)
                            {
                                // New items are checked against the source stock the same way as
                                // in Insert.
                                await _stockTransactionHelper.StopOverdraft<StockTransferItemViewModel, StockTransferItem>(item, clinicId, model.FromClinicStockId);
                            }
                            db_item = Mapper.Map<StockTransferItem>(item);
                            db_item.ClinicId = clinicId;
                            db_item.StockTransferId = model.StockTransferId.Value;
                            db_item.Code = await NextCode<StockTransferItem>(clinicId);
                            db_item.CreatedId = clinicUserId;
                            db_item.CreatedDate = DateTime.UtcNow;

                            db.StockTransferItems.Add(db_item);
                            // Saved immediately, so the next item's NextCode call runs after this
                            // row is written.
                            await db.SaveChangesAsync();
                        }
                        else
                        {
                            //if the store does not support overdraw then check above the drug
                            if (!config.EnableOverdraftForStockTransfer)
                            {
                                // For an existing row, the stored item is passed in as well as the
                                // new values.
                                await _stockTransactionHelper.StopOverdraft(item, clinicId, model.FromClinicStockId, db_item);
                            }
                            // Only drug, unit, count, notes and expiration date are copied from
                            // the request. Code, ClinicId, StockTransferId and the created fields
                            // keep their stored values.
                            db_item.DrugId = item.DrugId;
                            db_item.DrugUnitId = item.DrugUnitId;
                            db_item.Count = item.Count;
                            db_item.Notes = item.Notes;
                            db_item.ExpirationDate = item.ExpirationDate;
                            db_item.ModifiedId = clinicUserId;
                            db_item.ModifiedDate = DateTime.UtcNow;
                        }
                    }
                }

                if (model.StockTransferItem_Delete != null && model.StockTransferItem_Delete.Count > 0)
                {
                    foreach (int item in model.StockTransferItem_Delete)
                    {
                        // Deletion is scoped by clinic and transfer, and ids with no
                        // matching row are skipped silently.
                        StockTransferItem db_item = await db.StockTransferItems.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.StockTransferId == model.StockTransferId && s.StockTransferItemId == item);
                        if (db_item is not null)
                            db.StockTransferItems.Remove(db_item);
                    }
                }
                // Flushes the tracked updates to existing items and the removals in one save
                // before commit.
                await db.SaveChangesAsync();
                await transaction.CommitAsync();
                // After a successful commit, null is still returned if base.Edit gave back no id.
                if (model_db == null || !model_db.StockTransferId.HasValue)
                    return null;

                return await GetById(model_db.StockTransferId.Value, clinicId, clinicUserId);
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                await LogError(ex, model);
                return null;
            }
            finally
            {
                if (transaction is not null)
                    transaction.Dispose();
            }
        }


        /// <summary>
        /// Returns true only after the items and the header have been removed and committed. Any
        /// failure, including a missing transfer, yields false.
        /// </summary>
        public async Task<bool> Delete(int id, int clinicId, string clinicUserId)
        {
            var transaction = db.Database.BeginTransaction();

            try
            {
                // The header is loaded untracked; Remove below attaches it and marks it for
                // deletion.
                StockTransfer transfer = await db.StockTransfers.AsNoTracking()
                    .FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.StockTransferId == id)
                        ?? throw new Exception($"Stock Tranfer with id {id} Not Found");


                // Uses the same lock as Edit: only an Approved ExternalRequest is protected from
                // deletion.
                if (transfer.Status == TransferStatusEnum.Approved && transfer.Type == TransferTypeEnum.ExternalRequest)
                {
                    throw new Exception("Can't delete a transfer that has been Approved");
                }

                // The items are removed explicitly in the same save as their header, so both go or
                // neither does.
                List<StockTransferItem> itemsToDelete = await db.StockTransferItems.Where(s => s.ClinicId == clinicId && s.StockTransferId == id).ToListAsync();

                db.StockTransferItems.RemoveRange(itemsToDelete);
                db.StockTransfers.Remove(transfer);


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
                if (transaction is not null)
                    transaction.Dispose();
            }
        }


        /// <summary>
        /// Returns one page of transfers the clinic sent or received, plus the total match count.
        /// </summary>
        public async Task<SearchResponseViewModel> Search(StockTransferSearchModel model, int clinicId, string clinicUserId)
        {
            try
            {

                // A missing stock list defaults to the stocks the user can reach. A supplied list
                // is checked against the user's access first.
                if (model.FromClinicStockList == null)
                {
                    model.FromClinicStockList = await GetClinicUserStocks(clinicUserId);
                }
                else
                {
                    await CheckClinicUserClinicStock(model.FromClinicStockList, clinicUserId);
                }
                // Both bounds go through ChangeTime; the upper bound becomes 23:59:59, so a To
                // date of the 10th also matches transfers made late on the 10th.
                model.TransferDateFrom = model.TransferDateFrom.ChangeTime();
                model.TransferDateTo = model.TransferDateTo.ChangeTime(23, 59, 59);

                // When the user lacks this permission, each result's User field is null.
                bool showUser = await _clinicUserService.CheckPermission(clinicUserId, clinicId, PartTypeEnum.TransferStockPage, PermissionTypeEnum.ShowStockTransferReceiver);

                // The source-stock filter applies only to rows this clinic sent. For clinic 5, a
                // transfer with ClinicId 7 and ToClinicId 5 is listed whatever its
                // FromClinicStockId. The other filters apply only when set.
                var dbQuery = db.StockTransfers
                    .Include(s => s.FromClinicStock)
                    .AsNoTracking()
                    .Include(s => s.ToClinicStock)
                    .Where(s => (s.ClinicId == clinicId || s.ToClinicId == clinicId)
                    && (s.ClinicId != clinicId || model.FromClinicStockList.Contains(s.FromClinicStockId))
                    && (string.IsNullOrEmpty(model.Notes) || (!string.IsNullOrEmpty(s.Notes) && s.Notes.Contains(model.Notes)))
                    && (model.TransferDateFrom == null || (s.TransferDate >= model.TransferDateFrom)) && (model.TransferDateTo == null || (s.TransferDate <= model.TransferDateTo))
                    && (model.Type == null || (s.Type == model.Type))
                    && (model.ToClinicId == null || s.ToClinicId == model.ToClinicId)).OrderByDescending(s => s.TransferDate);

                // Total counts every match before paging. Skip and Take then apply to the list
                // ordered by newest TransferDate.
                SearchResponseViewModel response = new SearchResponseViewModel
                {
                    Total = await dbQuery.CountAsync(),
                    Data = await dbQuery.Skip(model.Skip).Take(model.Take)
                    .Select(s => new
                    {
                        s.StockTransferId,
                        s.FromClinicStockId,
                        s.ToClinicStockId,
                        ToStockName = s.ToClinicStock == null ? null : s.ToClinicStock.Name,
                        FromStockName = s.FromClinicStock.Name,
                        s.TransferDate,
                        s.Notes,
                        s.Code,
                        s.ToClinicId,
                        ClinicName = s.Clinic == null ? null : s.Clinic.Name,
                        ToClinicName = s.ToClinic == null ? null : s.ToClinic.Name,
                        s.Type,
                        s.Status,
                        User = !showUser ? null : new { CreatedDate = s.CreatedDate, CreatedName = s.Created.Name, ModifiedDate = s.ModifiedDate, ModifiedName = s.Modified == null ? null : s.Modified.Name }
                    }).ToListAsync()
                };
                return response;
            }
            catch (Exception e)
            {
                await LogError(e, model);
                return null;
            }
        }


        /// <summary>
        /// The transfer is found by its receiving clinic, not its owner. The receiver can read it
        /// here but not through GetById. A missing row throws, is logged, and gives null.
        /// </summary>
        public async Task<object> GetExternalTransferById(int id, int clinicId, string clinicUserId)
        {
            try
            {
                // UnitName is the name of the unit whose DrugUnitId equals the item's own, or null
                // when the drug has no such unit.
                var model = await db.StockTransfers
                    .Include(s => s.StockTransferItem)
                    .ThenInclude(s => s.Drug)
                    .ThenInclude(d => d.DrugUnit)
                    .ThenInclude(du => du.Unit)
                    .Where(s => s.ToClinicId == clinicId && s.StockTransferId == id)
                    .Select(s => new
                    {
                        s.StockTransferId,
                        s.Code,
                        s.Notes,
                        TotalAfterDiscount = 0,
                        s.ToClinicId,
                        FromClinicName = s.FromClinicStock.Clinic.Name,
                        FromStockName = s.FromClinicStock.Name,
                        s.TransferDate,
                        s.Status,
                        StockTransferItem = s.StockTransferItem.Select(m => new
                        {
                            m.StockTransferItemId,
                            m.Code,
                            m.DrugId,
                            m.DrugUnitId,
                            m.Count,
                            m.Notes,
                            m.ExpirationDate,
                            Drug = _drugHelper.SelectDrugDetails(m.Drug),
                            UnitName = m.Drug.DrugUnit.Where(u => u.DrugUnitId == m.DrugUnitId).Select(u => u.Unit.Name).FirstOrDefault()
                        })
                    }).FirstOrDefaultAsync() ?? throw new Exception("Stock Transfer not found");
                return model;

            }
            catch (Exception e)
            {
                await LogError(e, id);
                return null;
            }
        }


        /// <summary>
        /// Used by the receiving clinic. Unlike Insert, Edit and Delete, this runs without an
        /// explicit transaction, and a single save writes the changes.
        /// </summary>
        public async Task<object> ChangeStockTransferStatus(StockTransferViewModel model, int clinicId, string clinicUserId)
        {
            if (!model.StockTransferId.HasValue)
                return null;

            try
            {

                // Access is checked only when a destination stock is given.
                if (model.ToClinicStockId.HasValue)
                {
                    await CheckClinicUserClinicStock(model.ToClinicStockId.Value, clinicUserId);
                }
                StockTransfer transfer = await db.StockTransfers
                    .Include(t => t.StockTransferItem)
                    .FirstOrDefaultAsync(s => s.ToClinicId == clinicId && s.StockTransferId == model.StockTransferId)
                        ?? throw new Exception("Stock Transfer not found");

                // Status, destination stock and notes are taken from the model as sent. A null
                // ToClinicStockId clears any stored destination.
                transfer.Status = model.Status;
                transfer.ToClinicStockId = model.ToClinicStockId;
                transfer.Notes = model.Notes;
                await db.SaveChangesAsync();
                // Returns the updated transfer in the receiver-side shape.
                return await GetExternalTransferById(model.StockTransferId.Value, clinicId, clinicUserId);
            }
            catch (Exception e)
            {
                await LogError(e, model);
                return null;
            }
        }
    }

}
