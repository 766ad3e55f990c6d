/*
 * Records money handed back to a patient against a cash or card payment receipt of an operation
 * record. It keeps three things in step: the receipt's Paid amount, the clinic drawer's money
 * transactions and the operation record's paid flag. Insert, Edit and Delete each load the source
 * receipt, move its Paid value by the returned money and write, update or remove the matching
 * outgoing ClinicMoneyTransaction. After a receipt change they call
 * UpdateOperationRecordPaidState, which re-sums all receipts and refreshes doctor ratios. Writes
 * run inside a database transaction (Insert joins an outer one if present), and failures are
 * logged and returned as null or false instead of thrown.
 */
using AutoMapper;
using ClinicModel.OperationRecordSection;
using HealthyPlusModel.OperationRecordSection;
using Microsoft.AspNetCore.Http;
using Chronicle.Services;
using ClinicService.ClinicSection;
using ClinicService.ClinicUserSection;
using ClinicService.MedicalStaffSection;
using ClinicService.Security;
using Microsoft.EntityFrameworkCore;
using System.Threading.Tasks;
using HealthyPlusCore.Enums;
using HealthyPlusCore.Enums.Table;
using HealthyPlusModel.ClinicSection;
using ClinicModel.BundleSection;
using HealthyPlusModel.BundleSection;

namespace ClinicService.OperationRecordSection
{
    /// <summary>
    /// Handles returned payments for cash operation records
    /// </summary>
    public class ReturnedOperationRecordReceiptService : BaseBusinessService<ReturnedOperationRecordReceipt, ReturnedOperationRecordReceiptViewModel>, IReturnedOperationRecordReceiptService
    {
        /// <summary>
        /// Used for the SetCreatedDate permission check and passed to the edit-permission registry.
        /// </summary>
        private readonly IClinicUserService clinicUserSer;
        /// <summary>
        /// Creates and removes the outgoing drawer entry paired with each return.
        /// </summary>
        private readonly IClinicMoneyTransactionService clinicMoneyTransactionSer;
        /// <summary>
        /// Recomputes doctor shares once an operation record's paid total has changed.
        /// </summary>
        private readonly IDoctorOperationRatioService doctorOperationRatioSer;

        public ReturnedOperationRecordReceiptService(HealthyPlusModel.HealthyPlusContext db, IExternalApiLoggingService externalLogService, IMapper mapper,
            IClinicUserService clinicUserSer, IClinicMoneyTransactionService clinicMoneyTransactionSer, IDoctorOperationRatioService doctorOperationRatioSer,
            IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor)
            : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
            this.clinicUserSer = clinicUserSer;
            this.clinicMoneyTransactionSer = clinicMoneyTransactionSer;
            this.doctorOperationRatioSer = doctorOperationRatioSer;

        }

        /// <summary>
        /// Listing every return for a clinic is not supported here; any call throws.
        /// </summary>
        public override Task<List<ReturnedOperationRecordReceiptViewModel>> GetAll(int clinicId, string clinicUserId)
        {
            throw new System.Exception("you're not allowed to call this function");
        }

        /// <summary>
        /// Earlier returns have already been subtracted from Paid, so Paid alone is the ceiling;
        /// e.g. paid 100 with one 30 return leaves 70 returnable.
        /// </summary>
        public async Task<float> GetMaxReturnableAmountByReceipt(int operationRecordReceiptId, int clinicId)
        {
            OperationRecordReceipt receipt = await GetCashReceipt(operationRecordReceiptId, clinicId);
            return receipt.Paid;
        }

        public override async Task<ReturnedOperationRecordReceiptViewModel> Insert(ReturnedOperationRecordReceiptViewModel model, int clinicId, string clinicUserId)
        {
            // A transaction is opened only when the caller has none; when joining an outer one
            // this stays null, and commit or rollback is left to the outer owner.
            await using var transaction = db.Database.CurrentTransaction == null ? await db.Database.BeginTransactionAsync() : null;
            try
            {
                OperationRecordReceipt receipt = await GetCashReceipt(model.OperationRecordReceiptId, clinicId);
                // The operation record and patient money transaction are copied from the stored
                // receipt rather than taken from the client; GetCashReceipt has already ensured
                // PatientMoneyTransactionId is not null, so Value is safe to read.
                model.OperationRecordId = receipt.OperationRecordId;
                model.PatientMoneyTransactionId = receipt.PatientMoneyTransactionId!.Value;

                // No return is excluded, so the limit is the receipt's current Paid.
                await ValidateReturnAmount(receipt, model.Money, clinicId, null);

                await CheckClinicUserClinicLocker(model.ClinicLockerId, clinicUserId);

                // If user doesn't have permission to set date, use client's local time with user's timezone
                if (!await clinicUserSer.CheckPermission(clinicUserId, clinicId, PartTypeEnum.ReturnedOperationRecordReceipt,
                    PermissionTypeEnum.SetCreatedDate))
                {
                    // Get user's UTC offset from ClinicBranch
                    string utcOffsetString = await GetUtcOffsetByClinicBranch(model.ClinicBranchId);
                    // Parse the string into a TimeSpan
                    if (!TimeSpan.TryParse(utcOffsetString, out var offset))
                    {
                        // A stored offset that does not parse aborts the whole insert; the catch
                        // below rolls back and returns null.
                        throw new Exception($"Invalid UTC offset format: {utcOffsetString}. Please check the stored value.");
                    }
                    // Apply the offset to get client local time
                    model.TransactionDate = DateTime.UtcNow.Add(offset);
                }

                // In is 0 and Out is the returned amount, so the drawer records cash leaving; its
                // id is stored on the return so Edit and Delete can find it later.
                ClinicMoneyTransaction moneyTransaction = await clinicMoneyTransactionSer.Insert(0, model.Money, model.TransactionDate,
                    model.ClinicLockerId, model.ClinicBranchId, clinicId, clinicUserId, ClinicMoneyTransactionTypeEnum.ReturnedOperationRecordReceipt);
                model.ClinicMoneyTransactionId = moneyTransaction.ClinicMoneyTransactionId;

                var data = await base.Insert(model, clinicId, clinicUserId);
                if (data == null)
                {
                    // A null result from the base insert discards the drawer entry written just
                    // above.
                    if (transaction != null)
                        await transaction.RollbackAsync();
                    return null;
                }

                // Paid is lowered only after the return row exists, and is clamped so it never
                // drops below zero.
                receipt.Paid -= model.Money;
                if (receipt.Paid < 0)
                    receipt.Paid = 0;
                await db.SaveChangesAsync();
                // Runs after SaveChangesAsync because the recalculation sums Paid from the
                // database, not from tracked entities.
                await UpdateOperationRecordPaidState(receipt.OperationRecordId, clinicId, clinicUserId);

                if (transaction != null)
                    await transaction.CommitAsync();
                return data;
            }
            catch (Exception ex)
            {
                // Any failure undoes the drawer entry, the return row and the Paid change
                // together.
                if (transaction != null)
                    await transaction.RollbackAsync();
                await LogError(ex, model);
                return null;
            }
        }

        public override async Task<ReturnedOperationRecordReceiptViewModel> Edit(ReturnedOperationRecordReceiptViewModel model, int clinicId, string clinicUserId)
        {
            // Without an id there is nothing to edit, so the call returns null before opening a
            // transaction.
            if (!model.ReturnedOperationRecordReceiptId.HasValue)
                return null;

            using var transaction = db.Database.BeginTransaction();
            try
            {
                ReturnedOperationRecordReceipt data = await GetById(model.ReturnedOperationRecordReceiptId.Value, clinicId) ?? throw new Exception("Returned operation record receipt not found");
                // Returning here leaves the transaction uncommitted; disposing it at method exit
                // discards it.
                if (!await EditPermissionRegistry.CanEditEntityAsync(clinicUserSer, clinicUserId, clinicId, data))
                    return null;

                // The source receipt comes from the stored return, not the model, so an edit
                // cannot move a return to another receipt.
                OperationRecordReceipt receipt = await GetCashReceipt(data.OperationRecordReceiptId, clinicId);

                await CheckClinicUserClinicLocker(model.ClinicLockerId, clinicUserId);

                if (!await clinicUserSer.CheckPermission(clinicUserId, clinicId, PartTypeEnum.ReturnedOperationRecordReceipt,
                    PermissionTypeEnum.SetCreatedDate))
                {
                    // Users without the date permission keep the original transaction date.
                    model.TransactionDate = data.TransactionDate;
                }

                // Only the change is applied to Paid: stored 30 and new 50 give delta 20, so Paid
                // falls by 20 more; new 10 gives -20 and Paid rises by 20.
                float delta = model.Money - data.Money;
                // Passing this return's id adds its stored money back to the limit: with Paid 70
                // after a 30 return, the edit may go up to 100.
                await ValidateReturnAmount(receipt, model.Money, clinicId, data.ReturnedOperationRecordReceiptId);

                data.ModifiedId = clinicUserId;
                data.ModifiedDate = DateTime.UtcNow;
                data.Notes = model.Notes;
                data.Money = model.Money;
                data.ClinicLockerId = model.ClinicLockerId;
                data.TransactionDate = model.TransactionDate;

                await db.SaveChangesAsync();

                receipt.Paid -= delta;
                if (receipt.Paid < 0)
                    receipt.Paid = 0;
                await db.SaveChangesAsync();

                // The linked drawer entry is matched by clinic, id and type; if none is found, a
                // new one is inserted and linked to the return.
                var moneyTransaction = await db.ClinicMoneyTransactions
                    .FirstOrDefaultAsync(a => a.ClinicId == clinicId
                    && a.ClinicMoneyTransactionId == data.ClinicMoneyTransactionId
                    && a.TransactionTypeId == ClinicMoneyTransactionTypeEnum.ReturnedOperationRecordReceipt);
                if (moneyTransaction != null)
                {
                    moneyTransaction.ModifiedId = clinicUserId;
                    moneyTransaction.ModifiedDate = DateTime.UtcNow;
                    moneyTransaction.In = 0;
                    moneyTransaction.Out = model.Money;
                    moneyTransaction.ClinicLockerId = model.ClinicLockerId;
                    moneyTransaction.TransactionDate = model.TransactionDate;
                    moneyTransaction.ModifiedByType = UserTypeEnum.ClinicManagement;
                    await db.SaveChangesAsync();
                }
                else
                {
                    moneyTransaction = await clinicMoneyTransactionSer.Insert(0, model.Money, model.TransactionDate, 
                        model.ClinicLockerId, model.ClinicBranchId, clinicId, clinicUserId, ClinicMoneyTransactionTypeEnum.ReturnedOperationRecordReceipt);
                    data.ClinicMoneyTransactionId = moneyTransaction.ClinicMoneyTransactionId;
                    await db.SaveChangesAsync();
                }

                await UpdateOperationRecordPaidState(receipt.OperationRecordId, clinicId, clinicUserId);

                await transaction.CommitAsync();
                // Reloads through the three-argument GetById so the caller receives the saved
                // state as a view model.
                return await GetById(data.ReturnedOperationRecordReceiptId, clinicId, clinicUserId);
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                await LogError(ex, model);
                return null;
            }
        }

        public override async Task<bool> Delete(int id, int clinicId, string clinicUserId)
        {
            using var transaction = db.Database.BeginTransaction();
            try
            {
                // A missing or foreign-clinic return yields false; the uncommitted transaction is
                // discarded on dispose.
                ReturnedOperationRecordReceipt data = await GetById(id, clinicId);
                if (data == null)
                    return false;

                // Loaded directly rather than through GetCashReceipt, so deletion is not blocked
                // by the cash-only rules; if the receipt is gone, restoring Paid is skipped.
                OperationRecordReceipt receipt = await db.OperationRecordReceipts.FirstOrDefaultAsync(r => r.OperationRecordReceiptId == data.OperationRecordReceiptId && r.ClinicId == clinicId);
                if (receipt != null)
                {
                    receipt.Paid += data.Money; // restore paid amount
                    await db.SaveChangesAsync();
                    await UpdateOperationRecordPaidState(receipt.OperationRecordId, clinicId, clinicUserId);
                }

                db.ReturnedOperationRecordReceipts.Remove(data);
                await db.SaveChangesAsync();

                // Removes the paired outgoing drawer entry after the return row is deleted.
                await clinicMoneyTransactionSer.Remove(clinicId, data.ClinicMoneyTransactionId, ClinicMoneyTransactionTypeEnum.ReturnedOperationRecordReceipt);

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

        /// <summary>
        /// Only receipts backed by a patient money transaction and not drawn from a money package,
        /// bundle or bundle item transfer can be returned; anything else throws, which the callers
        /// turn into null.
        /// </summary>
        private async Task<OperationRecordReceipt> GetCashReceipt(int operationRecordReceiptId, int clinicId)
        {
            var receipt = await db.OperationRecordReceipts
                .Include(r => r.OperationRecord)
                .FirstOrDefaultAsync(r => r.OperationRecordReceiptId == operationRecordReceiptId && r.ClinicId == clinicId) ?? throw new Exception("Operation record receipt not found");
            if (receipt.PatientMoneyTransactionId == null
                || receipt.PatientMoneyPackageId != null
                || receipt.PatientBundleId != null
                || receipt.PatientBundleItemTransferId != null)
                throw new Exception("Only payments from payment history (cash/visa transaction) can be returned");
            return receipt;
        }

        /// <summary>
        /// Rejects zero or negative amounts. The limit is the receipt's current Paid, plus the
        /// money of the return being edited when excludeReturnId is given, since that amount was
        /// already subtracted.
        /// </summary>
        private async Task ValidateReturnAmount(OperationRecordReceipt receipt, float money, int clinicId, int? excludeReturnId)
        {
            if (money <= 0)
                throw new Exception("Return amount must be greater than zero");

            float maxReturnable = receipt.Paid;
            if (excludeReturnId != null)
            {
                ReturnedOperationRecordReceipt currentReturn = await db.ReturnedOperationRecordReceipts.FirstOrDefaultAsync(r => r.ReturnedOperationRecordReceiptId == excludeReturnId && r.ClinicId == clinicId);
                if (currentReturn != null)
                    maxReturnable += currentReturn.Money;
            }

            if (money > maxReturnable)
                throw new Exception("The return amount cannot exceed the paid amount for this procedure");
        }

        private async Task UpdateOperationRecordPaidState(int operationRecordId, int clinicId, string clinicUserId)
        {
            // A missing operation record skips both the paid flag and the doctor ratio update.
            OperationRecord op = await db.OperationRecords.FirstOrDefaultAsync(o => o.OperationRecordId == operationRecordId && o.ClinicId == clinicId);
            if (op == null) return;

            // The cast to float? makes the sum of an empty set null, which GetValueOrDefault turns
            // into 0 instead of throwing.
            float totalPaid = (await db.OperationRecordReceipts
                .Where(r => r.OperationRecordId == operationRecordId && r.ClinicId == clinicId)
                .SumAsync(r => (float?)r.Paid)).GetValueOrDefault();

            // E.g. FinalTotal 200 with receipts of 120 and 80 is paid; a 30 return drops the total
            // to 170 and clears the flag.
            op.IsPaid = totalPaid >= op.FinalTotal;
            await db.SaveChangesAsync();

            // Doctor shares are refreshed after the flag is saved, on every insert, edit and
            // delete that changed a receipt.
            await doctorOperationRatioSer.UpdateDoctorRatio(operationRecordId, clinicId, clinicUserId);
        }
    }
}
