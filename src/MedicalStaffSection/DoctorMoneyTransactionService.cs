/*
 * Records money paid to or taken from doctors, and mirrors each outgoing amount as a DoctorExpense
 * entry in the clinic money ledger, linked through ClinicMoneyTransactionId. Insert, Edit and
 * Delete each open one database transaction before writing. The doctor row and its ledger entry
 * are then committed or rolled back together, and a caught exception is logged and returned as
 * null or false. The caller's access to the branch, and to the locker for outgoing amounts, is
 * checked before any write. Search and Statistics share one filtered query over
 * SV_DoctorMoneyTransaction, where an empty branch list falls back to the user's own branches.
 */
using AutoMapper;
using Chronicle.Services;
using ClinicModel.ClinicSection;
using ClinicModel.ClinicUserSection;
using ClinicModel.MedicalStaffSection;
using ClinicService.ClinicSection;
using ClinicService.ClinicUserSection;
using HealthyPlusCommonHelper;
using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Models;
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.MedicalStaffSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ClinicService.MedicalStaffSection
{
    public class DoctorMoneyTransactionService : BaseBusinessService<DoctorMoneyTransaction, DoctorMoneyTransactionViewModel>, IDoctorMoneyTransactionService
    {
        /// <summary>
        /// Creates and removes the DoctorExpense ledger entries that back outgoing amounts.
        /// </summary>
        IClinicMoneyTransactionService _clinicMoneyTransactionService;
        /// <summary>
        /// Used only to check whether the caller may choose the transaction date.
        /// </summary>
        IClinicUserService _clinicUserService;

        public DoctorMoneyTransactionService(HealthyPlusModel.HealthyPlusContext db, IExternalApiLoggingService externalLogService, IMapper mapper, IClinicMoneyTransactionService clinicMoneyTransactionService, IClinicUserService clinicUserSer, IErrorLoggingService errorLogger,
            IHttpContextAccessor httpContextAccessor)
      : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
            _clinicMoneyTransactionService = clinicMoneyTransactionService;
            _clinicUserService = clinicUserSer;
        }

        

        /// <summary>
        /// The inherited unfiltered listing is blocked and always throws, so listings go through
        /// Search, which limits rows to branches the user can access.
        /// </summary>
        public override Task<List<DoctorMoneyTransactionViewModel>> GetAll(int clinicId, string clinicUserId)
        {
            throw new Exception("you're not allowed to call this function");
        }

        public override async Task<DoctorMoneyTransactionViewModel> Insert(DoctorMoneyTransactionViewModel model, int clinicId, string clinicUserId)
        {
            // An outgoing amount must name the locker it is drawn from; without one the method
            // returns null before a transaction is opened. An Out of zero or less skips the locker
            // rules entirely.
            if (model.Out > 0)
                if (model.ClinicLockerId == null)
                    return null;
            var transaction = db.Database.BeginTransaction();
            try
            {
                // The checks run inside the try, so any exception they raise ends in rollback,
                // logging and a null result.
                await CheckClinicUserClinicBranch(model.ClinicBranchId, clinicUserId);
                if (model.Out > 0)
                    if (model.ClinicLockerId != null)
                        await CheckClinicUserClinicLocker(model.ClinicLockerId.Value, clinicUserId);
                // A user without the permission cannot set the date: it becomes the current UTC
                // time plus the branch's stored offset, so an offset of "03:00" at 10:00 UTC gives
                // 13:00. A null or unparsable offset throws and aborts the insert.
                if (!await _clinicUserService.CheckPermission(clinicUserId, clinicId, PartTypeEnum.DoctorIncome, PermissionTypeEnum.ChangeFinancialProcessDate))
                {
                    string? offset = await GetUtcOffsetByClinicBranch(model.ClinicBranchId);
                    if (!TimeSpan.TryParse(offset, out TimeSpan timeSpan))
                        throw new Exception($"Invalid UTC offset format: {offset}. Please check the stored value.");

                    model.TransactionDate = DateTime.UtcNow.Add(timeSpan);
                }


                if (model.Out > 0)
                {
                    if (model.ClinicLockerId != null)
                    {
                        // The ledger entry has In 0 and Out equal to the doctor amount, with the
                        // same date, locker and branch. Its id is kept on the doctor row so that
                        // Edit and Delete can find it later.
                        var obj = await _clinicMoneyTransactionService.Insert(0, model.Out, model.TransactionDate, model.ClinicLockerId.Value, model.ClinicBranchId, clinicId,
                     clinicUserId, ClinicMoneyTransactionTypeEnum.DoctorExpense);
                        model.ClinicMoneyTransactionId = obj.ClinicMoneyTransactionId;
                    }
                }
                // The base insert runs after the link id is set, so the id is saved with the
                // doctor row.
                var result = await base.Insert(model, clinicId, clinicUserId);
                await transaction.CommitAsync();
                return result;
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                await LogError(ex, model);
                // The exception is not rethrown; null is the only failure signal the caller gets.
                return null;
            }
            finally
            {
                transaction?.Dispose();
            }
        }

        /// <summary>
        /// Reconciles the linked ledger entry with the new values, then saves the doctor row. The
        /// row must already exist in this clinic.
        /// </summary>
        public override async Task<DoctorMoneyTransactionViewModel> Edit(DoctorMoneyTransactionViewModel model, int clinicId, string clinicUserId)
        {
            if (model.DoctorMoneyTransactionId == null)
                return null;

            var transaction = db.Database.BeginTransaction();
            try
            {
                await CheckClinicUserClinicBranch(model.ClinicBranchId, clinicUserId);
                if (model.Out > 0)
                    if (model.ClinicLockerId != null)
                        await CheckClinicUserClinicLocker(model.ClinicLockerId.Value, clinicUserId);

                var data = await GetById(model.DoctorMoneyTransactionId.Value, clinicId);
                if (data == null)
                    return null;

                // Without the permission, the stored date is kept and the date sent by the client
                // is ignored. Insert behaves differently and uses the current branch time.
                if (!await _clinicUserService.CheckPermission(clinicUserId, clinicId, PartTypeEnum.DoctorIncome, PermissionTypeEnum.ChangeFinancialProcessDate))
                    model.TransactionDate = data.TransactionDate;
                // The link id always comes from the stored row and never from the client, so only
                // the entry already linked to this row can be touched.
                model.ClinicMoneyTransactionId = data.ClinicMoneyTransactionId;


                // There are three cases. An existing linked entry is rewritten. A missing one is
                // created, for example when the row previously had no outgoing amount. When Out is
                // no longer positive or no locker is given, the linked entry is removed.
                if (model.Out > 0 && model.ClinicLockerId != null)
                {
                    // The id is the one stored on the doctor row, and the lookup is limited to
                    // this clinic and to DoctorExpense rows, so no other clinic's ledger or other
                    // kind of entry is changed.
                    var cm = await db.ClinicMoneyTransactions.FirstOrDefaultAsync(a => a.ClinicId == clinicId && a.ClinicMoneyTransactionId == model.ClinicMoneyTransactionId && (int)a.TransactionTypeId == (int)ClinicMoneyTransactionTypeEnum.DoctorExpense);
                    // cm is also null when the stored row has no link id, which sends the flow to
                    // the insert branch.
                    if (cm != null)
                    {
                        // The entry is overwritten to mirror the doctor row. The modified stamp is
                        // in UTC, while TransactionDate may hold branch-local time.
                        cm.In = 0;
                        cm.Out = model.Out;
                        cm.TransactionDate = model.TransactionDate;
                        cm.ClinicLockerId = model.ClinicLockerId.Value;
                        cm.ModifiedId = clinicUserId;
                        cm.ModifiedDate = DateTime.UtcNow;
                        cm.ModifiedByType = HealthyPlusCore.Enums.UserTypeEnum.ClinicUser;
                        db.ClinicMoneyTransactions.Update(cm);
                        await db.SaveChangesAsync();
                    }
                    else
                    {
                        var obj = await _clinicMoneyTransactionService.Insert(0, model.Out, model.TransactionDate, model.ClinicLockerId.Value, model.ClinicBranchId, clinicId,
                   clinicUserId, ClinicMoneyTransactionTypeEnum.DoctorExpense);
                        model.ClinicMoneyTransactionId = obj.ClinicMoneyTransactionId;
                    }
                }
                else
                {
                    if (model.ClinicMoneyTransactionId != null)
                        await _clinicMoneyTransactionService.Remove(clinicId, model.ClinicMoneyTransactionId.Value, ClinicMoneyTransactionTypeEnum.DoctorExpense);
                }



                var result = await base.Edit(model, clinicId, clinicUserId);
                // A null from the base edit is turned into an exception, so the catch rolls back
                // the ledger changes already made above.
                if (result == null)
                {
                    throw new Exception("Error in base Edit of Doctor Money Exception");
                }
                await transaction.CommitAsync();
                return result;
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                await LogError(ex, model);
                return null;
            }
            finally
            {
                // Disposal also ends the transaction on the early not-found return, where nothing
                // was written and no commit was made.
                transaction?.Dispose();
            }
        }

        /// <summary>
        /// Deletes the doctor row and then its linked ledger entry inside one transaction.
        /// </summary>
        public override async Task<bool> Delete(int id, int clinicId, string clinicUserId)
        {
            var transaction = db.Database.BeginTransaction();
            try
            {
               
                // The row is loaded before deletion so its ledger link id is still available
                // afterwards.
                var data = await GetById(id, clinicId);
                if (data == null)
                    return false;



                var res = await base.Delete(id, clinicId, clinicUserId);
                if (res)
                {
                    // The ledger entry is removed only when the base delete reports success.
                    if (data.ClinicMoneyTransactionId != null)
                        await _clinicMoneyTransactionService.Remove(clinicId, data.ClinicMoneyTransactionId.Value, ClinicMoneyTransactionTypeEnum.DoctorExpense);
                }
                // Flushes any changes still tracked by the context before the commit.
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
        /// Returns totals for the filtered rows plus the doctor's all-time totals. Failures are
        /// logged and returned as null.
        /// </summary>
        public async Task<object> Statistics(DoctorMoneyTransactionSearchModel model, int clinicId, string clinicUserId)
        {
            try
            {
                // An empty or missing list is replaced by every branch the user belongs to;
                // otherwise each requested branch is checked against the user.
                if (model.ClinicBranchList == null || model.ClinicBranchList.Count == 0)
                    model.ClinicBranchList = await GetClinicUserBranches(clinicUserId);
                else
                    await CheckClinicUserClinicBranch(model.ClinicBranchList, clinicUserId);

                var qurey = GenerateQurey(model, clinicId);
                var inmony = await qurey.SumAsync(y => y.In);
                var out_ = await qurey.SumAsync(y => y.Out);
                // Counts only rows tied to an operation record; Distinct applies to whole rows,
                // not to the record id.
                var count = await qurey.Where(s => s.OperationRecordId != null).Distinct().CountAsync();
                // These two sums ignore the branch, date and notes filters and cover every row of
                // the doctor in this clinic.
                var inmonySal = await db.DoctorMoneyTransactions
                    .Where(s => s.ClinicId == clinicId && s.DoctorId == model.DoctorId)
                    .SumAsync(s => s.In);
                var out_Sal = await db.DoctorMoneyTransactions
                    .Where(s => s.ClinicId == clinicId && s.DoctorId == model.DoctorId)
                    .SumAsync(s => s.Out);
                // The property names of this anonymous object become the field names the caller
                // receives.
                return new
                {
                    TotalIn = inmony,
                    TotalOut = out_,
                    TotalCount = count,
                    inmonySal,
                    out_Sal
                };
            }
            catch (Exception ex)
            {
                await LogError(ex, model);
                return null;
            }
        }

        public async Task<SearchResponseViewModel> Search(DoctorMoneyTransactionSearchModel model, int clinicId, string clinicUserId)
        {
            try
            {
                if (model.ClinicBranchList == null || model.ClinicBranchList.Count == 0)
                    model.ClinicBranchList = await GetClinicUserBranches(clinicUserId);
                else
                    await CheckClinicUserClinicBranch(model.ClinicBranchList, clinicUserId);
                // Newest first; the total is counted before Skip and Take are applied, so it
                // reflects every matching row.
                var qurey = GenerateQurey(model, clinicId).OrderByDescending(s => s.TransactionDate);
                return new SearchResponseViewModel
                {
                    Total = await qurey.CountAsync(),
                    Data = Mapper.Map<List<ClinicModel.MedicalStaffSection.SV_DoctorMoneyTransactionViewModel>>(await qurey.Skip(model.Skip).Take(model.Take).ToListAsync())
                };
            }
            catch (Exception ex)
            {
                await LogError(ex, model);
                return null;
            }
        }



        private IQueryable<SV_DoctorMoneyTransaction> GenerateQurey(DoctorMoneyTransactionSearchModel model, int clinicId)
        {
            // The model's DateFrom and DateTo are overwritten in place with the range produced
            // from the clinic's day start hour, and the query then compares against these values.
            var dayStartHour = GetClinicDayStartHourSync(clinicId);
            (model.DateFrom, model.DateTo) = BaseCommonHelper.ToBusinessDayRange(model.DateFrom, model.DateTo, dayStartHour);

            // Rows where both In and Out are zero are excluded. A notes filter matches either the
            // row's own notes or the note of its operation record.
            return db.SV_DoctorMoneyTransaction.Where(s => s.ClinicId == clinicId
                 && (s.In > 0 || s.Out > 0)
                 && (model.DoctorId == null || s.DoctorId == model.DoctorId)
                 && (model.ClinicBranchList == null || model.ClinicBranchList.Contains(s.ClinicBranchId))
                 && (string.IsNullOrEmpty(model.Notes) || (!string.IsNullOrEmpty(s.Notes) && s.Notes.Contains(model.Notes)) || s.OperationRecordNote.Contains(model.Notes))
            && (model.DateFrom == null || s.TransactionDate >= model.DateFrom)
            && (model.DateTo == null || s.TransactionDate <= model.DateTo)
            ).AsNoTracking();


        }
    }
}
