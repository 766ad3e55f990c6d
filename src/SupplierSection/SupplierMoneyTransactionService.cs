/*
 * Records money moving between the clinic and its suppliers and keeps each outgoing payment paired
 * with an entry in a clinic drawer (locker). Insert, Edit and Delete each run inside one database
 * transaction: they check the user's branch and locker access, settle the transaction date, then
 * create, update or remove the linked clinic money transaction before or after the base CRUD call.
 * The commit happens at the end of the try block. Any exception rolls everything back, is logged,
 * and surfaces to the caller as null or false. Search and Statistics share GenerateQurey for their
 * filtering, and Statistics adds totals of uncollected supplier bank checks.
 */
using AutoMapper;
using ClinicModel.SupplierSection;
using ClinicService.ClinicSection;
using ClinicService.ClinicUserSection;
using Chronicle.Services;
using HealthyPlusCommonHelper;
using HealthyPlusCore.Enums;
using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Models;
using HealthyPlusModel;
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.SupplierSection;
using HealthyPlusModel.StockTransactionSection.Invoice;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace ClinicService.SupplierSection
{
    /// <summary>
    /// Base CRUD for supplier money transactions, extended so that the paired drawer entry changes
    /// together with the supplier row.
    /// </summary>
    public class SupplierMoneyTransactionService : BaseBusinessService<
        SupplierMoneyTransaction,
        SupplierMoneyTransactionViewModel>, ISupplierMoneyTransactionService
    {
        /// <summary>
        /// Used to create and remove the drawer entry that mirrors an outgoing supplier payment.
        /// </summary>
        private IClinicMoneyTransactionService clinicMoneyTransactionService;
        /// <summary>
        /// Used only to check whether the user holds the ChangeTransactionDate permission for
        /// suppliers.
        /// </summary>
        private IClinicUserService clinicUserService;
        public SupplierMoneyTransactionService(
            HealthyPlusContext db,
            IExternalApiLoggingService externalLogService,
            IMapper mapper,
            IClinicMoneyTransactionService clinicMoneyTransactionSer,
            IClinicUserService clinicUserSer,
            IErrorLoggingService errorLogger,
            IHttpContextAccessor httpContextAccessor)
            : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
            clinicMoneyTransactionService = clinicMoneyTransactionSer;
            clinicUserService = clinicUserSer;
        }

        public override async Task<SupplierMoneyTransactionViewModel> Insert(SupplierMoneyTransactionViewModel model, int clinicId, string clinicUserId)
        {
            // An outgoing amount must name a locker to pay from; without one the call returns null
            // before any transaction is opened.
            if (model.Out > 0)
            {
                if (model.ClinicLockerId == null)
                {
                    return null;
                }
            }

            // One transaction spans both the drawer entry and the supplier row, so a failure in
            // either leaves neither saved.
            var transaction = db.Database.BeginTransaction();
            try
            {
                // If these access checks throw, the catch below rolls back and returns null.
                await CheckClinicUserClinicBranch(model.ClinicBranchId, clinicUserId);
                if (model.Out > 0)
                {
                    if (model.ClinicLockerId != null)
                    {
                        await CheckClinicUserClinicLocker(model.ClinicLockerId.Value, clinicUserId);
                    }
                }

                // Users without the ChangeTransactionDate permission cannot choose the date. It is
                // replaced by the current UTC time shifted by the branch offset. For example, an
                // offset of "03:00" at 10:00 UTC gives 13:00.
                if (await clinicUserService.CheckPermission(clinicUserId, clinicId, PartTypeEnum.Suppliers, PermissionTypeEnum.ChangeTransactionDate) == false)
                {
                    var utcOffset = await GetUtcOffsetByClinicBranch(model.ClinicBranchId);
                    // A stored offset that TimeSpan cannot parse aborts the insert through the
                    // catch block.
                    if (!TimeSpan.TryParse(utcOffset, out var offset))
                    {
                        throw new Exception("Invalid UTC offset format: " + utcOffset + ". Please check the stored value.");
                    }
                    model.TransactionDate = DateTime.UtcNow.Add(offset);
                }

                if (model.Out > 0)
                {
                    if (model.ClinicLockerId != null)
                    {
                        // The drawer entry gets In 0 and Out set to the paid amount. Its id is
                        // copied onto the model so the supplier row saved next points to it.
                        var cmt = await clinicMoneyTransactionService.Insert(0, model.Out, model.TransactionDate, model.ClinicLockerId.Value, model.ClinicBranchId, clinicId, clinicUserId, ClinicMoneyTransactionTypeEnum.SupplierMoneyTransaction);
                        model.ClinicMoneyTransactionId = cmt.ClinicMoneyTransactionId;
                    }
                }

                // The base insert must come after the drawer entry so that the model already
                // carries ClinicMoneyTransactionId.
                var data = await base.Insert(model, clinicId, clinicUserId);
                await transaction.CommitAsync();
                return data;
            }
            catch (Exception ex)
            {
                // Rolling back also discards any drawer entry created above. The caller sees null
                // rather than the exception.
                await transaction.RollbackAsync();
                await LogError(ex, model);
                return null;
            }
            finally
            {
                transaction?.Dispose();
            }
        }

        public override async Task<SupplierMoneyTransactionViewModel> Edit(SupplierMoneyTransactionViewModel model, int clinicId, string clinicUserId)
        {
            // Without an id there is nothing to edit, so null is returned before a transaction
            // starts.
            if (model.SupplierMoneyTransactionId == null)
            {
                return null;
            }
            var transaction = db.Database.BeginTransaction();
            try
            {
                await CheckClinicUserClinicBranch(model.ClinicBranchId, clinicUserId);
                if (model.Out > 0)
                {
                    if (model.ClinicLockerId != null)
                    {
                        await CheckClinicUserClinicLocker(model.ClinicLockerId.Value, clinicUserId);
                    }
                }

                // The stored row is loaded within this clinic only. If it is missing, the method
                // returns before committing, and disposing the uncommitted transaction in finally
                // discards it.
                var data = await GetById(model.SupplierMoneyTransactionId.Value, clinicId);
                if (data == null)
                {
                    return null;
                }

                if (await clinicUserService.CheckPermission(clinicUserId, clinicId, PartTypeEnum.Suppliers, PermissionTypeEnum.ChangeTransactionDate) == false)
                {
                    // Without the date permission, the stored date is kept, whatever the client
                    // sent.
                    model.TransactionDate = data.TransactionDate;
                }
                // The drawer link always comes from the stored row, so a client-supplied link id
                // is ignored.
                model.ClinicMoneyTransactionId = data.ClinicMoneyTransactionId;

                // There are three outcomes. Out above zero with a locker updates or creates the
                // drawer entry. Out above zero without a locker removes it. Out of zero or less
                // removes it too. For example, editing Out from 50 to 0 deletes the linked drawer
                // entry.
                if (model.Out > 0)
                {
                    if (model.ClinicLockerId != null)
                    {
                        // The drawer entry is looked up by the clinic, the stored id and the
                        // supplier transaction type; only when none matches is a new entry created.
                        var cmt = await db.ClinicMoneyTransactions.Where(a => a.ClinicId == clinicId && a.ClinicMoneyTransactionId == data.ClinicMoneyTransactionId && a.TransactionTypeId == ClinicMoneyTransactionTypeEnum.SupplierMoneyTransaction).FirstOrDefaultAsync();
                        if (cmt != null)
                        {
                            // In is forced to 0 so the drawer entry mirrors only the outgoing
                            // payment.
                            cmt.In = 0;
                            cmt.Out = model.Out;
                            cmt.TransactionDate = model.TransactionDate;
                            cmt.ClinicLockerId = model.ClinicLockerId.Value;
                            cmt.ClinicBranchId = model.ClinicBranchId;
                            cmt.ModifiedId = clinicUserId;
                            cmt.ModifiedDate = DateTime.UtcNow;
                            cmt.ModifiedByType = UserTypeEnum.MainUser;
                            db.ClinicMoneyTransactions.Update(cmt);
                            // The update is saved at once, but it stays inside the open
                            // transaction until the commit.
                            await db.SaveChangesAsync();
                        }
                        else
                        {
                            var newTrans = await clinicMoneyTransactionService.Insert(0, model.Out, model.TransactionDate, model.ClinicLockerId.Value, model.ClinicBranchId, clinicId, clinicUserId, ClinicMoneyTransactionTypeEnum.SupplierMoneyTransaction);
                            // The new entry's id replaces the stored link, which matched nothing.
                            model.ClinicMoneyTransactionId = newTrans.ClinicMoneyTransactionId;
                        }
                    }
                    else
                    {
                        if (model.ClinicMoneyTransactionId != null)
                        {
                            await clinicMoneyTransactionService.Remove(clinicId, model.ClinicMoneyTransactionId.Value, ClinicMoneyTransactionTypeEnum.SupplierMoneyTransaction);
                            model.ClinicMoneyTransactionId = null;
                        }
                    }
                }
                else
                {
                    if (model.ClinicMoneyTransactionId != null)
                    {
                        await clinicMoneyTransactionService.Remove(clinicId, model.ClinicMoneyTransactionId.Value, ClinicMoneyTransactionTypeEnum.SupplierMoneyTransaction);
                        model.ClinicMoneyTransactionId = null;
                    }
                }

                var data1 = await base.Edit(model, clinicId, clinicUserId);
                // A null from the base edit is turned into an exception so the catch rolls back
                // the drawer changes made above.
                var updated = data1 ?? throw new Exception("Error in Base Edit of Clinic Money Transaction");

                await transaction.CommitAsync();
                // The returned value is mapped again into a fresh view model.
                return Mapper.Map<SupplierMoneyTransactionViewModel>(updated);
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


        public override async Task<bool> Delete(int id, int clinicId, string clinicUserId)
        {
            var transaction = db.Database.BeginTransaction();
            try
            {
                // The row is read before deletion so its drawer link is still known afterwards.
                var model = await GetById(id, clinicId);
                if (model == null)
                {
                    return false;
                }

                var bo = await base.Delete(id, clinicId, clinicUserId);
                if (bo)
                {
                    // The drawer entry is removed only when the base delete reports success.
                    if (model.ClinicMoneyTransactionId != null)
                    {
                        await clinicMoneyTransactionService.Remove(clinicId, model.ClinicMoneyTransactionId.Value, ClinicMoneyTransactionTypeEnum.SupplierMoneyTransaction);
                    }
                }

                // Flushes any pending changes so they are part of the committed transaction.
                await db.SaveChangesAsync();

                await transaction.CommitAsync();
                return bo;
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                // The id, not a model, is logged, and the caller gets false.
                await LogError(ex, id);
                return false;
            }
            finally
            {
                transaction?.Dispose();
            }
        }


        public async Task<SearchResponseViewModel> Search(SupplierMoneyTransactionsSearchModel model, int clinicId, string clinicUserId)
        {
            try
            {
                // An empty branch list is filled with the user's own branches. A supplied list is
                // checked against the user's access. Either way, the model is modified in place.
                if (model.ClinicBranchList == null || model.ClinicBranchList.Count == 0)
                {
                    model.ClinicBranchList = await GetClinicUserBranches(clinicUserId);
                }
                else
                {
                    await CheckClinicUserClinicBranch(model.ClinicBranchList, clinicUserId);
                }
                var query = GenerateQurey(model, clinicId);
                // Newest entries come first. The count covers the whole filtered set, while Skip
                // and Take page only the projected data.
                var queryOrdered = query.OrderByDescending(s => s.TransactionDate);
                // The projection flattens the branch and locker into their names, with null when
                // the navigation is absent.
                var response = new SearchResponseViewModel
                {
                    Total = await queryOrdered.CountAsync(),
                    Data = await queryOrdered
              .Select(s => new
              {
                  s.SupplierMoneyTransactionId,
                  s.SupplierId,
                  s.In,
                  s.Out,
                  s.Notes,
                  s.TransactionDate,
                  s.Code,
                  s.ClinicBranchId,
                  ClinicBranch = s.ClinicBranch == null ? null : s.ClinicBranch.Name,
                  s.ClinicMoneyTransactionId,
                  s.ClinicLockerId,
                  ClinicLocker = s.ClinicLocker == null ? null : s.ClinicLocker.Name,
                  s.ReturnedPurchaseInvoiceId,
                  s.PurchaseInvoiceId,
              })
              .Skip(model.Skip).Take(model.Take)
              .ToListAsync()
                };
                return response;
            }
            catch (Exception ex)
            {
                await LogError(ex, model);
                return null;
            }
        }

        private IQueryable<SupplierMoneyTransaction> GenerateQurey(SupplierMoneyTransactionsSearchModel model, int clinicId)
        {
            // DateFrom and DateTo are overwritten with the range ToBusinessDayRange computes from
            // the clinic's day start hour. Because the model itself is reassigned, Statistics
            // later filters bank checks with the converted bounds.
            var hour = GetClinicDayStartHourSync(clinicId);
            (model.DateFrom, model.DateTo) = BaseCommonHelper.ToBusinessDayRange(model.DateFrom, model.DateTo, hour);

            // Each null or empty filter is skipped. When a branch list is set, rows without a
            // branch are excluded. Notes use substring matching. AsNoTracking keeps these
            // read-only results out of the change tracker.
            var query = db.SupplierMoneyTransactions.Include(s => s.ClinicBranch).Include(s => s.ClinicLocker).Include(s => s.PurchaseInvoice).Include(s => s.ReturnedPurchaseInvoice).Where(s => s.ClinicId == clinicId
            && (model.SupplierId == null || s.SupplierId == model.SupplierId)
            && (model.ClinicBranchList == null || (s.ClinicBranchId != null && model.ClinicBranchList.Contains(s.ClinicBranchId.Value)))
            && (string.IsNullOrEmpty(model.Notes) || (!string.IsNullOrEmpty(s.Notes) && s.Notes.Contains(model.Notes)))
            && (model.DateFrom == null || s.TransactionDate >= model.DateFrom)
            && (model.DateTo == null || s.TransactionDate <= model.DateTo)).AsNoTracking();
            return query;
        }

        /// <summary>
        /// Returns two sets of figures. The period totals follow every filter. The supplier totals
        /// cover the supplier across the whole clinic, regardless of date and branch.
        /// </summary>
        public async Task<object> Statistics(SupplierMoneyTransactionsSearchModel model, int clinicId, string clinicUserId)
        {
            try
            {
                if (model.ClinicBranchList == null || model.ClinicBranchList.Count == 0)
                {
                    model.ClinicBranchList = await GetClinicUserBranches(clinicUserId);
                }
                else
                {
                    await CheckClinicUserClinicBranch(model.ClinicBranchList, clinicUserId);
                }
                var query = GenerateQurey(model, clinicId);
                var supplierId = model.SupplierId;

                // Uncollected bank checks for the supplier are filtered by ReleaseDate rather than
                // TransactionDate, using the same branch list.
                var sbcQueryNotCollected = db.SupplierBankChecks
                    .Where(s => s.ClinicId == clinicId && s.SupplierId == supplierId && !s.IsCollected);
                var sbcQueryNotCollectedFiltered = sbcQueryNotCollected
                    .Where(s => (model.DateFrom == null || s.ReleaseDate >= model.DateFrom) && (model.DateTo == null || s.ReleaseDate <= model.DateTo)
                        && (model.ClinicBranchList == null || model.ClinicBranchList.Contains(s.ClinicBranchId)));

                // Each sum below is its own database query over the filtered transactions.
                var totalIn = await query.SumAsync(y => y.In);
                var totalOut = await query.SumAsync(y => y.Out);
                // Check values are cast to float before summing.
                var totalNotCollected = await sbcQueryNotCollectedFiltered.SumAsync(s => (float)s.Value);

                // These supplier-wide sums ignore the branch list, so they can include branches
                // the user's filter left out.
                var supplierTotalIn = await db.SupplierMoneyTransactions.Where(s => s.ClinicId == clinicId && s.SupplierId == model.SupplierId)
                    .SumAsync(s => s.In);
                var supplierTotalOut = await db.SupplierMoneyTransactions.Where(s => s.ClinicId == clinicId && s.SupplierId == model.SupplierId)
                    .SumAsync(s => s.Out);
                var supplierTotalNotCollected = await sbcQueryNotCollected.SumAsync(s => (float)s.Value);

                // An anonymous object is returned, so callers get these six named totals with no
                // declared type.
                return new
                {
                    TotalIn = totalIn,
                    TotalOut = totalOut,
                    TotalNotCollected = totalNotCollected,
                    SupplierTotalIn = supplierTotalIn,
                    SupplierTotalOut = supplierTotalOut,
                    SupplierTotalNotCollected = supplierTotalNotCollected
                };
            }
            catch (Exception ex)
            {
                await LogError(ex, model);
                return null;
            }
        }
    }
}
