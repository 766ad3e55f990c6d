/*
 * Records patient payments, edits and refunds, and keeps the clinic's locker ledger
 * (ClinicMoneyTransaction rows), operation records and sales bills in step with them. PayMoney and
 * EditPayMoney go through PayMoneyCore. PayMoneyCore writes one cash and/or visa ledger row
 * through InsertClinicMoneyTransaction and saves the PatientMoneyTransaction. It then applies the
 * amount to a single named operation record or sales bill, or spreads it oldest-first over the
 * patient's unpaid operation records and then sales bills. DeleteCore reverses a payment by
 * unmarking what it settled and removing its receipts and ledger rows. Every public write opens a
 * transaction on the shared context; on any exception it rolls back, logs and returns false.
 */
using AutoMapper;
using Chronicle.Services;
using ClinicModel.PatientSection;
using ClinicService.ClinicSection;
using ClinicService.ClinicSection.Helper;
using ClinicService.ClinicUserSection;
using ClinicService.LoyaltySection;
using HealthyPlusCommonHelper.PatientSection;
using HealthyPlusCore.Enums;
using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Models.PatientSection;
using HealthyPlusModel;
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.OperationRecordSection;
using HealthyPlusModel.PatientSection;
using HealthyPlusModel.StockTransactionSection.Sales;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ClinicService.MedicalStaffSection;

namespace ClinicService.PatientSection
{
    public class PatientMoneyTransactionService : BaseBusinessService<PatientMoneyTransaction, PatientMoneyTransactionViewModel>, IPatientMoneyTransactionService
    {
        /// <summary>
        /// Helpers for searching, loyalty awards and per-branch balances, set once in the
        /// constructor and shared by every call on this instance.
        /// </summary>
        IPatientMoneyTransactionCommonHelper _patientMoneyTransactionCommonHelper;
        ILoyaltyService _loyaltyService;
        IBranchOperationBalanceHelper _branchOperationBalanceHelper;

        /// <summary>
        /// Services used to write and remove locker ledger rows, to check the user's permissions,
        /// and to recompute doctor ratios once an operation record is paid.
        /// </summary>
        readonly IClinicMoneyTransactionService clinicMoneyTransactionSer;
        readonly IClinicUserService clinicUserSer;
        private readonly IDoctorOperationRatioService doctorOperationRatioSer;

        public PatientMoneyTransactionService(
            HealthyPlusContext db,
            IExternalApiLoggingService externalLogService,
            IMapper mapper,
            IClinicMoneyTransactionService clinicMoneyTransactionService,
            IDoctorOperationRatioService doctorOperationRatioService,
            IClinicUserService clinicUserService,
            IPatientMoneyTransactionCommonHelper patientMoneyTransactionCommonHelper,
            ILoyaltyService loyaltyService,
            IBranchOperationBalanceHelper branchOperationBalanceHelper,
            IErrorLoggingService errorLogger,
            IHttpContextAccessor httpContextAccessor) : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
            _patientMoneyTransactionCommonHelper = patientMoneyTransactionCommonHelper;
            _loyaltyService = loyaltyService;
            _branchOperationBalanceHelper = branchOperationBalanceHelper;
            clinicMoneyTransactionSer = clinicMoneyTransactionService;
            clinicUserSer = clinicUserService;
            doctorOperationRatioSer = doctorOperationRatioService;
        }

        /// <summary>
        /// The generic list, insert and edit entry points throw, so callers have to use Search,
        /// PayMoney, Refund and EditPayMoney, which keep the ledger and receipts consistent.
        /// </summary>
        public override Task<List<PatientMoneyTransactionViewModel>> GetAll(int clinicId, string clinicUserId)
        {
            throw new Exception("you're not allowed to call this function");
        }

        public override Task<PatientMoneyTransactionViewModel> Insert(PatientMoneyTransactionViewModel model, int clinicId, string clinicUserId)
        {
            throw new Exception("you're not allowed to call this function");
        }

        public override Task<PatientMoneyTransactionViewModel> Edit(PatientMoneyTransactionViewModel model, int clinicId, string clinicUserId)
        {
            throw new Exception("you're not allowed to call this function");
        }

        #region Extra Functions

        public async Task<HealthyPlusCore.Models.SearchResponseViewModel> Search(PatientMoneyTransactionSearchModel model, int clinicId, string clinicUserId)
        {
            try
            {
                // The ViewMainAccount permission is looked up here and passed as a flag; the
                // helper decides what that flag allows the search to return.
                var hasMain = await clinicUserSer.CheckPermission(clinicUserId, clinicId, PartTypeEnum.PatientMoneyTransaction, PermissionTypeEnum.ViewMainAccount);
                return await _patientMoneyTransactionCommonHelper.Search(model, clinicId, hasMain);
            }
            catch (Exception ex)
            {
                await LogError(ex, model);
                // On failure the error is logged with the search model and null is returned, so
                // callers must handle a null response.
                return null;
            }
        }


        public async Task<bool> PayMoney(PatientMoneyTransactionViewModel model, int clinicId, string clinicUserId)
        {
            // At least one locker must be named; the amounts and whether each paid side has its
            // locker are checked later in PayMoneyCore.
            if ((!model.VisaLockerId.HasValue && !model.CashLockerId.HasValue))
            {
                return false;
            }
            // The transaction covers several SaveChangesAsync calls inside PayMoneyCore, so an
            // exception partway, such as the "Error Validation" throw for a single record, undoes
            // ledger rows and receipts already saved.
            using var transaction = db.Database.BeginTransaction();
            try
            {
                // If any of these branch or locker checks throws, the catch below rolls back
                // before anything is written.
                await CheckClinicUserClinicBranch(model.ClinicBranchId, clinicUserId);
                if (model.CashLockerId.HasValue)
                    await CheckClinicUserClinicLocker(model.CashLockerId.Value, clinicUserId);
                if (model.VisaLockerId.HasValue)
                    await CheckClinicUserClinicLocker(model.VisaLockerId.Value, clinicUserId);
                // On a false result the method returns without committing, and disposing the
                // uncommitted EF Core transaction discards whatever PayMoneyCore saved.
                if (!await PayMoneyCore(model, clinicId, clinicUserId))
                {
                    return false;
                }
                await transaction.CommitAsync();
                return true;
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                await LogError(ex, model);
                return false;
            }
        }

        public async Task<bool> Refund(PatientMoneyTransactionViewModel model, int clinicId, string clinicUserId)
        {
            using var transaction = db.Database.BeginTransaction();
            try
            {
                await CheckClinicUserClinicBranch(model.ClinicBranchId, clinicUserId);
                // A zero refund or a missing refund locker returns false before any write; the
                // transaction is then disposed uncommitted.
                if (model.Refund == 0 || model.RefundLockerId is null)
                    return false;
                if (model.RefundLockerId.HasValue)
                    await CheckClinicUserClinicLocker(model.RefundLockerId.Value, clinicUserId);
                // The pay amounts are cleared so the stored row carries only the refund and is not
                // treated as money paid in.
                model.PayVisa = 0;
                model.PayCash = 0;
                model.VisaLockerId = null;
                // Users without FullMainAccount cannot choose the date: it becomes the current UTC
                // time, without the branch offset that PayMoneyCore applies.
                if (!await clinicUserSer.CheckPermission(clinicUserId, clinicId, PartTypeEnum.PatientMoneyTransaction, PermissionTypeEnum.FullMainAccount))
                {
                    model.TransactionDate = DateTime.UtcNow;
                }
                ClinicMoneyTransaction clinicMoneyTransaction = null;
                if (model.RefundLockerId is null)
                {
                    return false;
                }
                // The refund is written as the second amount, the side the edit code stores as
                // Out. For example, a refund of 40 writes a row with 0 in and 40 out on the refund
                // locker.
                clinicMoneyTransaction = await clinicMoneyTransactionSer.Insert(0, model.Refund, model.TransactionDate,
                    model.RefundLockerId.Value, model.ClinicBranchId, clinicId, clinicUserId, ClinicMoneyTransactionTypeEnum.Patient);
                // The ledger row id is kept on the payment so DeleteCore can remove that row when
                // the refund is deleted.
                model.RefundClinicMoneyTransactionId = clinicMoneyTransaction.ClinicMoneyTransactionId;
                var dbModel = Mapper.Map<PatientMoneyTransaction>(model);
                dbModel.CreatedDate = DateTime.UtcNow;
                dbModel.CreatedId = clinicUserId;
                dbModel.ClinicId = clinicId;
                // A refund creates only this row and its ledger entry; it touches no receipts,
                // operation records or sales bills.
                dbModel.Code = await NextCode(clinicId);
                await db.PatientMoneyTransactions.AddAsync(dbModel);
                await db.SaveChangesAsync();
                await transaction.CommitAsync();
                return true;
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                await LogError(ex, model);
                return false;
            }
        }

        public async Task<bool?> EditPayMoney(PatientMoneyTransactionViewModel model, int clinicId, string clinicUserId)
        {
            // Rejects a missing id, no locker at all, a zero total, or a paid side without its
            // locker. For example, PayVisa 50 with no VisaLockerId returns false.
            if (!model.PatientMoneyTransactionId.HasValue ||
                (!model.VisaLockerId.HasValue && !model.CashLockerId.HasValue) ||
                (model.PayCash == 0 && model.PayVisa == 0) || (model.PayVisa > 0 && !model.VisaLockerId.HasValue) || (model.PayCash > 0 && !model.CashLockerId.HasValue))
                return false;
            // A side paid with zero loses its locker, so the ledger steps below treat that side as
            // absent and remove its row.
            if (model.PayVisa == 0)
            {
                model.VisaLockerId = null;
            }
            if (model.PayCash == 0)
            {
                model.CashLockerId = null;
            }
            using var transaction = db.Database.BeginTransaction();
            try
            {
                await CheckClinicUserClinicBranch(model.ClinicBranchId, clinicUserId);
                if (model.CashLockerId.HasValue)
                    await CheckClinicUserClinicLocker(model.CashLockerId.Value, clinicUserId);
                if (model.VisaLockerId.HasValue)
                    await CheckClinicUserClinicLocker(model.VisaLockerId.Value, clinicUserId);
                // Null, not false, signals that the payment does not exist in this clinic; the
                // transaction is disposed uncommitted.
                var data = await GetById(model.PatientMoneyTransactionId.Value, clinicId);
                if (data == null)
                    return null;
                // Without FullMainAccount the stored date is kept, so only privileged users can
                // move a payment in time.
                if (!await clinicUserSer.CheckPermission(clinicUserId, clinicId, PartTypeEnum.PatientMoneyTransaction, PermissionTypeEnum.FullMainAccount))
                {
                    model.TransactionDate = data.TransactionDate;
                }

                var total = model.PayVisa + model.PayCash;

                // When the total is unchanged, the receipts already spread over records and bills
                // stay valid, so only the split, lockers, date, notes and visa type are updated in
                // place. For example, 100 cash edited to 60 cash and 40 visa takes this path, and
                // any other total takes the delete-and-repay path below.
                if (data.PayVisa + data.PayCash == total)
                {
                    data.TransactionDate = model.TransactionDate;
                    data.ModifiedId = clinicUserId;
                    data.ModifiedDate = DateTime.UtcNow;
                    data.Notes = model.Notes;
                    data.PatientVisaTypeId = model.PatientVisaTypeId;
                    data.PayCash = model.PayCash;
                    data.PayVisa = model.PayVisa;
                    data.VisaLockerId = model.VisaLockerId;
                    data.CashLockerId = model.CashLockerId;
                    // The payment row is saved first; the ledger rows are then made to match the
                    // new cash and visa split one side at a time.
                    await db.SaveChangesAsync();


                    // The drawer row is found by the stored id, scoped to this clinic,
                    // branch and patient type. When it is not found, a new drawer row is inserted
                    // if cash is now being paid.
                    var cashClinicMoneyTransaction = await db.ClinicMoneyTransactions
                        .FirstOrDefaultAsync(a =>
                            a.ClinicId == clinicId && a.ClinicBranchId == model.ClinicBranchId &&
                            a.ClinicMoneyTransactionId == data.CashClinicMoneyTransactionId &&
                            a.TransactionTypeId == ClinicMoneyTransactionTypeEnum.Patient);
                    // The row is only rewritten while a cash drawer is still set. After the switch
                    // above, that means PayCash is above 0; otherwise the row is removed.
                    if (cashClinicMoneyTransaction is not null && model.CashLockerId.HasValue)
                    {
                        // The row keeps the full cash amount as money in, and it may move to a
                        // different locker if the edit changed CashLockerId.
                        cashClinicMoneyTransaction.In = model.PayCash;
                        cashClinicMoneyTransaction.Out = 0;
                        cashClinicMoneyTransaction.ModifiedId = clinicUserId;
                        cashClinicMoneyTransaction.ModifiedDate = DateTime.UtcNow;
                        cashClinicMoneyTransaction.TransactionDate = model.TransactionDate;
                        cashClinicMoneyTransaction.ModifiedByType = UserTypeEnum.ClinicUser;
                        cashClinicMoneyTransaction.ClinicLockerId = model.CashLockerId.Value;
                        await db.SaveChangesAsync();
                    }
                    else if (model.CashLockerId.HasValue && model.PayCash > 0)
                    {
                        var clinicMoneyTransaction = await clinicMoneyTransactionSer.Insert(model.PayCash, 0, model.TransactionDate,
                            model.CashLockerId.Value, model.ClinicBranchId, clinicId, clinicUserId, ClinicMoneyTransactionTypeEnum.Patient);
                        // The new ledger id is set on the tracked entity and on the model; the
                        // final SaveChangesAsync persists it on the payment.
                        data.CashClinicMoneyTransactionId = model.CashClinicMoneyTransactionId = clinicMoneyTransaction.ClinicMoneyTransactionId;
                    }
                    else if (cashClinicMoneyTransaction is not null)
                    {
                        // Cash is now zero, so its old ledger row is removed and the link is
                        // cleared.
                        await clinicMoneyTransactionSer.Remove(clinicId, cashClinicMoneyTransaction.ClinicMoneyTransactionId, ClinicMoneyTransactionTypeEnum.Patient);
                        data.CashClinicMoneyTransactionId = null;
                    }
                    // The visa side follows the same three cases as cash: update the existing row,
                    // insert a row for new visa money, or remove a row no longer paid.
                    var visaClinicMoneyTransaction = await db.ClinicMoneyTransactions
                        .FirstOrDefaultAsync(a =>
                            a.ClinicId == clinicId && a.ClinicBranchId == model.ClinicBranchId &&
                            a.ClinicMoneyTransactionId == data.VisaClinicMoneyTransactionId &&
                            a.TransactionTypeId == ClinicMoneyTransactionTypeEnum.Patient);
                    if (visaClinicMoneyTransaction is not null && model.VisaLockerId.HasValue)
                    {
                        visaClinicMoneyTransaction.In = model.PayVisa;
                        visaClinicMoneyTransaction.Out = 0;
                        visaClinicMoneyTransaction.ModifiedId = clinicUserId;
                        visaClinicMoneyTransaction.ModifiedDate = DateTime.UtcNow;
                        visaClinicMoneyTransaction.TransactionDate = model.TransactionDate;
                        visaClinicMoneyTransaction.ModifiedByType = UserTypeEnum.ClinicUser;
                        visaClinicMoneyTransaction.ClinicLockerId = model.VisaLockerId.Value;
                        await db.SaveChangesAsync();
                    }
                    else if (model.VisaLockerId.HasValue && model.PayVisa > 0)
                    {
                        var clinicMoneyTransaction = await clinicMoneyTransactionSer.Insert(model.PayVisa, 0, model.TransactionDate,
                            model.VisaLockerId.Value, model.ClinicBranchId, clinicId, clinicUserId, ClinicMoneyTransactionTypeEnum.Patient);
                        data.VisaClinicMoneyTransactionId = model.VisaClinicMoneyTransactionId = clinicMoneyTransaction.ClinicMoneyTransactionId;
                    }
                    else if (visaClinicMoneyTransaction is not null)
                    {
                        await clinicMoneyTransactionSer.Remove(clinicId, visaClinicMoneyTransaction.ClinicMoneyTransactionId, ClinicMoneyTransactionTypeEnum.Patient);
                        data.VisaClinicMoneyTransactionId = null;
                    }
                }
                else
                {
                    // With a new total the old allocation cannot be kept, so DeleteCore unmarks
                    // paid records and bills and removes receipts and ledger rows before the
                    // amount is paid again.
                    await DeleteCore(model.PatientMoneyTransactionId.Value, clinicId);
                    // The id is cleared so the entity that PayMoneyCore maps from this model is
                    // added as a new payment instead of reusing the deleted one's key.
                    model.PatientMoneyTransactionId = null;
                    if (!await PayMoneyCore(model, clinicId, clinicUserId))
                    {
                        return false;
                    }
                    await db.SaveChangesAsync();
                }
                // Persists link changes made on the tracked payment in the in-place branch, such
                // as a new or cleared ledger id.
                await db.SaveChangesAsync();
                await transaction.CommitAsync();
                return true;
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                await LogError(ex, model);
                return false;
            }
        }

        /// <summary>
        /// Runs DeleteCore inside its own transaction; a payment that is not found still commits
        /// and returns true, because DeleteCore's false result is not checked.
        /// </summary>
        public override async Task<bool> Delete(int id, int clinicId, string clinicUserId)
        {
            using var transaction = db.Database.BeginTransaction();
            try
            {
                await DeleteCore(id, clinicId);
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
        #region Private Functions

        /// <summary>
        /// Remove the mapping between operation record and receipt payment
        /// Remove the payments record
        /// </summary>
        private async Task<bool> DeleteCore(int id, int clinicId)
        {
            // Returns false and changes nothing when the payment is not in this clinic.
            PatientMoneyTransaction data = await GetById(id, clinicId);
            if (data == null)
                return false;
            {
                // For each operation record receipt tied to this payment, the record is set unpaid
                // and the receipt removed. A receipt whose record is not found in this clinic is
                // left in place.
                var receipts = await db.OperationRecordReceipts.Where(s => s.ClinicId == clinicId && s.PatientMoneyTransactionId == id).ToListAsync();
                foreach (var item in receipts)
                {
                    var or = await db.OperationRecords.FirstOrDefaultAsync(s => s.OperationRecordId == item.OperationRecordId && s.ClinicId == clinicId);
                    if (or != null)
                    {
                        or.IsPaid = false;
                        db.OperationRecordReceipts.Remove(item);
                    }
                }
            }
            {
                // Sales bills are unwound the same way: each bill settled through this payment
                // goes back to unpaid and its receipt is removed.
                var receipts = await db.SalesBillReceipts.Where(s => s.ClinicId == clinicId && s.PatientMoneyTransactionId == id).ToListAsync();
                foreach (var item in receipts)
                {
                    var or = await db.SalesBills.FirstOrDefaultAsync(s => s.SalesBillId == item.SalesBillId && s.ClinicId == clinicId);
                    if (or != null)
                    {
                        or.IsPaid = false;
                        db.SalesBillReceipts.Remove(item);
                    }
                }
            }
            // The payment and the receipt changes are saved together before the linked ledger rows
            // are removed through the money transaction service.
            db.PatientMoneyTransactions.Remove(data);
            await db.SaveChangesAsync();

            // Up to three ledger rows can belong to one payment (visa, cash, refund), and each is
            // removed only if its id is set.
            if (data.VisaClinicMoneyTransactionId.HasValue)
                await clinicMoneyTransactionSer.Remove(clinicId, data.VisaClinicMoneyTransactionId.Value, ClinicMoneyTransactionTypeEnum.Patient); // to remove visa clinic money transaction
            if (data.CashClinicMoneyTransactionId.HasValue)
                await clinicMoneyTransactionSer.Remove(clinicId, data.CashClinicMoneyTransactionId.Value, ClinicMoneyTransactionTypeEnum.Patient); // to remove cash clinic money transaction
            if (data.RefundClinicMoneyTransactionId.HasValue)
                await clinicMoneyTransactionSer.Remove(clinicId, data.RefundClinicMoneyTransactionId.Value, ClinicMoneyTransactionTypeEnum.Patient); // to remove refund clinic money transaction
            return true;
        }

        /// <summary>
        /// Add Clinic Money Transaction with Cash and Visa, don't forget to commit db.SaveChangesAsync()
        /// </summary>
        /// <param name="model">PayVisa or PayCash must set TransactionDate</param>
        private async Task<PatientMoneyTransactionViewModel> InsertClinicMoneyTransaction(PatientMoneyTransactionViewModel model, int clinicId, string clinicUserId)
        {
            // Only a side with a locker and a positive amount gets a row, recorded as money in.
            // The same model instance comes back with the new ids, so the later mapping copies
            // them onto the payment.
            if (model.VisaLockerId.HasValue && model.PayVisa > 0)
            {
                var clinicMoneyTransaction = await clinicMoneyTransactionSer.Insert(model.PayVisa, 0, model.TransactionDate,
                model.VisaLockerId.Value, model.ClinicBranchId, clinicId, clinicUserId, ClinicMoneyTransactionTypeEnum.Patient);
                model.VisaClinicMoneyTransactionId = clinicMoneyTransaction.ClinicMoneyTransactionId;
            }
            if (model.CashLockerId.HasValue && model.PayCash > 0)
            {
                var clinicMoneyTransaction = await clinicMoneyTransactionSer.Insert(model.PayCash, 0, model.TransactionDate,
                    model.CashLockerId.Value, model.ClinicBranchId, clinicId, clinicUserId, ClinicMoneyTransactionTypeEnum.Patient);
                model.CashClinicMoneyTransactionId = clinicMoneyTransaction.ClinicMoneyTransactionId;
            }
            return model;
        }

        private async Task<bool> PayMoneyCore(PatientMoneyTransactionViewModel model, int clinicId, string clinicUserId)
        {
            // Needs a positive total and a locker for each paid side. For example, PayCash 30 with
            // no CashLockerId returns false before anything is written.
            if ((model.PayVisa == 0 && model.PayCash == 0) || (model.PayVisa > 0 && !model.VisaLockerId.HasValue) || (model.PayCash > 0 && !model.CashLockerId.HasValue))
            {
                return false;
            }

            // Refund is forced to zero so a payment row never also counts as a refund.
            model.Refund = 0;
            if (model.PayVisa == 0)
            {
                model.VisaLockerId = null;
            }
            if (model.PayCash == 0)
            {
                model.CashLockerId = null;
            }
            // Users without FullMainAccount get the current UTC time shifted by the branch's
            // offset string, which must be accepted by TimeSpan.TryParse. A value that cannot be
            // parsed throws, and the caller rolls back.
            if (!await clinicUserSer.CheckPermission(clinicUserId, clinicId, PartTypeEnum.PatientMoneyTransaction, PermissionTypeEnum.FullMainAccount))
            {
                var utcOffsetString = await GetUtcOffsetByClinicBranch(model.ClinicBranchId);
                if (!TimeSpan.TryParse(utcOffsetString, out TimeSpan utcOffset))
                {
                    throw new Exception($"Invalid UTC offset format: {utcOffsetString}. Please check the stored value.");
                }
                model.TransactionDate = DateTime.UtcNow.Add(utcOffset);
            }
            // Ledger rows are inserted before mapping so their ids end up on the stored payment.
            model = await InsertClinicMoneyTransaction(model, clinicId, clinicUserId);
            var obj = Mapper.Map<PatientMoneyTransaction>(model);
            obj = await Set4C(obj, clinicId, clinicUserId);
            await db.PatientMoneyTransactions.AddAsync(obj);
            // Saving here gives the payment its PatientMoneyTransactionId, which every receipt
            // created below refers to.
            await db.SaveChangesAsync();

            // A named operation record wins over a named sales bill, and neither step falls back
            // to spreading. The single path either settles its target exactly or throws.
            if (await PayOperationRecordSingle(model, obj, clinicId, clinicUserId))
                return true;
            if (await PaySalesbillSingle(model, obj, clinicId, clinicUserId))
                return true;

            // Without a named target, the total is spread over the patient's operation records
            // first and the leftover over sales bills. Anything still left after both is not tied
            // to any receipt.
            var totalPaid = model.PayVisa + model.PayCash;
            totalPaid = await PayOperationRecord(model, obj, totalPaid, clinicId, clinicUserId);
            await PaySalesbill(model, obj, totalPaid, clinicId, clinicUserId);
            return true;
        }
        private async Task<bool> PayOperationRecordSingle(PatientMoneyTransactionViewModel model, PatientMoneyTransaction obj, int clinicId, string clinicUserId)
        {
            if (!model.OperationRecordId.HasValue)
            {
                return false;
            }
            var op = await db.OperationRecords.Include(s => s.OperationRecordReceipt).Include(s => s.Operation)
               .FirstOrDefaultAsync(s => s.OperationRecordId == model.OperationRecordId && s.ClinicId == clinicId);
            // Throws when the record is missing, already has receipts, is already paid, is a
            // time-based operation with no EndDate, or when the total differs from FinalTotal. For
            // example, FinalTotal 150 needs exactly 100 cash plus 50 visa.
            if (op == null || op.OperationRecordReceipt.Count > 0 || op.IsPaid
                || (op.Operation.RelatedToTime && op.EndDate == null)
                || op.FinalTotal != model.PayVisa + model.PayCash)
            {
                throw new Exception("Error Validation");
            }
            OperationRecordReceipt payment = new OperationRecordReceipt()
            {
                OperationRecordId = model.OperationRecordId.Value,
                PatientMoneyTransactionId = obj.PatientMoneyTransactionId,
                Paid = model.PayVisa + model.PayCash
            };
            payment = await Set4C(payment, clinicId, clinicUserId);
            // The branch balance helper gets the paying branch, the operation's own branch and the
            // amount, before the receipt is added.
            await _branchOperationBalanceHelper.TryAddAsync(payment, model.ClinicBranchId, op.ClinicBranchId, payment.Paid, clinicId, clinicUserId);
            await db.OperationRecordReceipts.AddAsync(payment);
            // The receipt is saved first so it has an id for the loyalty award.
            await db.SaveChangesAsync();
            await _loyaltyService.AwardForOperationRecordReceiptAsync(payment.OperationRecordReceiptId, clinicId, clinicUserId);
            op.IsPaid = true;
            await db.SaveChangesAsync();
            // The doctor ratio is recomputed only after IsPaid is saved.
            await doctorOperationRatioSer.UpdateDoctorRatio(op.OperationRecordId, clinicId, clinicUserId);
            return true;
        }
        private async Task<float> PayOperationRecord(PatientMoneyTransactionViewModel model, PatientMoneyTransaction obj, float totalPaid, int clinicId, string clinicUserId)
        {
            // Only the patient's unpaid records in this clinic are picked up, leaving out
            // time-based operations that have not ended. They are paid oldest first, across all
            // branches.
            var records = await db.OperationRecords.Include(s => s.Operation)
                 .Where(s => s.PatientId == model.PatientId && s.ClinicId == clinicId
                 && s.IsPaid == false && !(s.Operation.RelatedToTime && s.EndDate == null)).OrderBy(s => s.CreatedDate).ToListAsync();

            for (int i = 0; i < records.Count; i++)
            {
                float subtotal = records[i].FinalTotal;
                // This sum is a synchronous query that adds up earlier partial receipts, so the
                // record's remaining amount takes past instalments into account.
                float totalPaidForRecord = db.OperationRecordReceipts
                    .Where(s => s.OperationRecordId == records[i].OperationRecordId).Sum(s => s.Paid);

                float remaining = subtotal - totalPaidForRecord;
                OperationRecordReceipt receipt = new OperationRecordReceipt
                {
                    ClinicId = clinicId,
                    CreatedDate = DateTime.UtcNow,
                    CreatedId = clinicUserId,
                    Code = await NextCode<OperationRecordReceipt>(clinicId),
                    OperationRecordId = records[i].OperationRecordId,
                    PatientMoneyTransactionId = obj.PatientMoneyTransactionId
                };
                // The amount passed to the balance helper is the part this record will take: the
                // smaller of what is owed and what is left to spread.
                await _branchOperationBalanceHelper.TryAddAsync(receipt, model.ClinicBranchId, records[i].ClinicBranchId, remaining >= totalPaid ? totalPaid : remaining, clinicId, clinicUserId);
                // Money that covers no more than what is owed all goes to this record and ends the
                // loop. For example, 80 owed and 50 left gives a 50 receipt, the record stays
                // unpaid, and 0 is returned.
                if (remaining == totalPaid || remaining > totalPaid)
                {
                    receipt.Paid = totalPaid;
                    // A zero amount gets no receipt, but the save and the doctor ratio update
                    // below still run.
                    if (receipt.Paid > 0)
                    {
                        await db.OperationRecordReceipts.AddAsync(receipt);
                        await db.SaveChangesAsync();
                        await _loyaltyService.AwardForOperationRecordReceiptAsync(receipt.OperationRecordReceiptId, clinicId, clinicUserId);
                    }
                    // The record is closed only on an exact match. Because the values are floats,
                    // a tiny rounding difference leaves it open.
                    if (remaining == totalPaid)
                    {
                        records[i].IsPaid = true;
                    }
                    await db.SaveChangesAsync();
                    await doctorOperationRatioSer.UpdateDoctorRatio(records[i].OperationRecordId, clinicId, clinicUserId);
                    totalPaid = 0;
                    break;
                }
                else
                {
                    // Otherwise the record takes exactly what it owes and is marked paid, and the
                    // rest moves on. For example, 80 owed and 200 left gives an 80 receipt and 120
                    // carried to the next record.
                    receipt.Paid = remaining;
                    // A record already fully covered by earlier receipts (0 owed) gets no new
                    // receipt but is still marked paid.
                    if (receipt.Paid > 0)
                    {
                        await db.OperationRecordReceipts.AddAsync(receipt);
                        await db.SaveChangesAsync();
                        await _loyaltyService.AwardForOperationRecordReceiptAsync(receipt.OperationRecordReceiptId, clinicId, clinicUserId);
                    }
                    totalPaid -= remaining;
                    records[i].IsPaid = true;
                    await db.SaveChangesAsync();
                    await doctorOperationRatioSer.UpdateDoctorRatio(records[i].OperationRecordId, clinicId, clinicUserId);
                }
            }
            // The amount returned is what is left for sales bills; it is 0 whenever the loop ended
            // on a record that absorbed the rest.
            return totalPaid;
        }

        private async Task<bool> PaySalesbillSingle(PatientMoneyTransactionViewModel model, PatientMoneyTransaction obj, int clinicId, string clinicUserId)
        {
            if (!model.SalesBillId.HasValue)
            {
                return false;
            }
            var saleBill = await db.SalesBills.Include(s => s.SalesBillReceipt)
               .FirstOrDefaultAsync(s => s.SalesBillId == model.SalesBillId && s.ClinicId == clinicId);
            // Same rules as a single operation record, except the bill owes Total minus Discount.
            // For example, Total 120 and Discount 20 need exactly 100 paid. There is no branch
            // balance or doctor ratio step.
            if (saleBill == null || saleBill.SalesBillReceipt.Count > 0 || saleBill.IsPaid
                || (saleBill.Total - saleBill.Discount) != model.PayVisa + model.PayCash)
            {
                throw new Exception("Error Validation");
            }
            SalesBillReceipt payment = new SalesBillReceipt()
            {
                SalesBillId = model.SalesBillId.Value,
                PatientMoneyTransactionId = obj.PatientMoneyTransactionId,
                Paid = model.PayVisa + model.PayCash
            };
            payment = await Set4C(payment, clinicId, clinicUserId);
            await db.SalesBillReceipts.AddAsync(payment);
            await db.SaveChangesAsync();
            await _loyaltyService.AwardForSalesBillReceiptAsync(payment.SalesBillReceiptId, clinicId, clinicUserId);
            saleBill.IsPaid = true;
            await db.SaveChangesAsync();
            return true;
        }
        private async Task<float> PaySalesbill(PatientMoneyTransactionViewModel model, PatientMoneyTransaction obj, float totalPaid, int clinicId, string clinicUserId)
        {

            // Unpaid bills of the patient in this clinic, oldest first. What each bill owes is
            // Total minus Discount minus the receipts already recorded for it.
            var bills = await db.SalesBills.Where(s => s.PatientId == model.PatientId && s.ClinicId == clinicId
                 && s.IsPaid == false).OrderBy(s => s.CreatedDate).ToListAsync();

            for (int i = 0; i < bills.Count; i++)
            {
                float subtotal = bills[i].Total - bills[i].Discount;
                float totalPaidForRecord = db.SalesBillReceipts.Where(s => s.SalesBillId == bills[i].SalesBillId).Sum(s => s.Paid);
                float remaining = subtotal - totalPaidForRecord;
                SalesBillReceipt payment = new SalesBillReceipt()
                {
                    SalesBillId = bills[i].SalesBillId,
                    PatientMoneyTransactionId = obj.PatientMoneyTransactionId,
                };
                // Set4C is applied before the amount is chosen. The split then follows the
                // operation record rules: a partial or exact payment ends the loop, and an
                // overpayment closes the bill and carries the rest on.
                payment = await Set4C(payment, clinicId, clinicUserId);
                if (remaining == totalPaid || remaining > totalPaid)
                {
                    payment.Paid = totalPaid;
                    if (payment.Paid > 0)
                    {
                        await db.SalesBillReceipts.AddAsync(payment);
                        await db.SaveChangesAsync();
                        await _loyaltyService.AwardForSalesBillReceiptAsync(payment.SalesBillReceiptId, clinicId, clinicUserId);
                    }
                    if (remaining == totalPaid)
                    {
                        bills[i].IsPaid = true;
                    }
                    await db.SaveChangesAsync();
                    break;
                }
                else
                {
                    payment.Paid = remaining;
                    if (payment.Paid > 0)
                    {
                        await db.SalesBillReceipts.AddAsync(payment);
                        await db.SaveChangesAsync();
                        await _loyaltyService.AwardForSalesBillReceiptAsync(payment.SalesBillReceiptId, clinicId, clinicUserId);
                    }
                    totalPaid -= remaining;
                    bills[i].IsPaid = true;
                    await db.SaveChangesAsync();
                }
            }
            // The leftover is returned, but PayMoneyCore does not use it.
            return totalPaid;
        }
        #endregion

    }
}
