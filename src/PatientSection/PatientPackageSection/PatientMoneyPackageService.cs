/*
 * Manages patient money packages: prepaid balances funded by a visa part, a cash part and
 * redemption, which can be spent on operation records, sales bills and patient bundles. Insert
 * records each funded part as a BuyPackage clinic money transaction and stores that transaction's
 * id on the package. EditPatientMoneyPackage either updates those linked transactions in place or,
 * when a used package's total shrinks, deletes the package with everything spent from it and
 * inserts it again. Each spending method compares the target's outstanding amount with the
 * package's remaining balance and adds one receipt for the smaller of the two, marking the target
 * paid or the package consumed. Mutating methods run inside a database transaction (Insert joins
 * one already open), roll back and log on any exception, and report failure as false or null
 * instead of throwing.
 */
using AutoMapper;
using ClinicModel.PatientSection;
using ClinicModel.PatientSection.PatientPackageSection;
using HealthyPlusCommonHelper.PatientSection;
using HealthyPlusCore.Enums;
using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Helpers;
using HealthyPlusCore.Models;
using HealthyPlusCore.Models.ClinicSection;
using HealthyPlusCore.Models.PatientSection.PatientBundleSection;
using HealthyPlusModel;
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.MedicalStaffSection;
using HealthyPlusModel.OperationRecordSection;
using HealthyPlusModel.PatientSection;
using HealthyPlusModel.PatientSection.PatientBundleSection;
using HealthyPlusModel.PatientSection.PatientPackageSection;
using HealthyPlusModel.StockTransactionSection.Sales;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using ClinicService.ClinicSection;
using ClinicService.ClinicSection.Helper;
using ClinicService.ClinicUserSection;
using ClinicService.PatientSection.PatientBundleSection;
using Chronicle.Services;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ClinicService.PatientSection.PatientPackageSection
{
    /// <summary>
    /// Members such as db, Mapper, LogError, GetById, NextCode, Set4C and the CheckClinicUser…
    /// checks come from BaseBusinessService. The inherited GetAll and Edit are blocked, so edits
    /// must go through EditPatientMoneyPackage.
    /// </summary>
    public class PatientMoneyPackageService : BaseBusinessService<PatientMoneyPackage, PatientMoneyPackageViewModel>, IPatientMoneyPackageService
    {
        /// <summary>
        /// Called only after an operation record has been paid from a package, so the doctor ratio
        /// reflects the new receipt.
        /// </summary>
        private readonly ClinicService.MedicalStaffSection.IDoctorOperationRatioService doctorOperationRatioSer;
        /// <summary>
        /// Creates the BuyPackage locker transactions when a package is funded, and removes both
        /// those and the A9_ReturnedPatientMoneyPackage transactions when a package is deleted.
        /// </summary>
        private readonly ClinicService.ClinicSection.IClinicMoneyTransactionService clinicMoneyTransactionSer;
        /// <summary>
        /// Supplies the permission checks that decide whether a user may set the transaction date
        /// (back-dating) and whether search results include commission data.
        /// </summary>
        private readonly ClinicService.ClinicUserSection.IClinicUserService clinicUserSer;
        /// <summary>
        /// Search hands all of its querying to this helper.
        /// </summary>
        private readonly HealthyPlusCommonHelper.PatientSection.IPatientMoneyPackageCommonHelper patientMoneyPackageCommonHelper;
        /// <summary>
        /// Given each operation receipt paid from a package, together with the package's branch and
        /// the operation's branch, so that branch balances can be adjusted.
        /// </summary>
        private readonly IBranchOperationBalanceHelper branchOperationBalanceHelper;

        public PatientMoneyPackageService(HealthyPlusModel.HealthyPlusContext db,
                                    IExternalApiLoggingService externalLogService,
                                    ClinicService.MedicalStaffSection.IDoctorOperationRatioService doctorOperationRatioSer,
                                    IMapper Mapper,
                                    ClinicService.ClinicSection.IClinicMoneyTransactionService clinicMoneyTransactionSer,
                                    ClinicService.ClinicUserSection.IClinicUserService clinicUserSer,
                                    IPatientMoneyPackageCommonHelper patientMoneyPackageCommonHelper,
                                    IBranchOperationBalanceHelper branchOperationBalanceHelper,
                                    IErrorLoggingService errorLogger,
                                    IHttpContextAccessor httpContextAccessor)
            : base(db, externalLogService, Mapper, errorLogger, httpContextAccessor)
        {
            this.doctorOperationRatioSer = doctorOperationRatioSer;
            this.clinicMoneyTransactionSer = clinicMoneyTransactionSer;
            this.clinicUserSer = clinicUserSer;
            this.patientMoneyPackageCommonHelper = patientMoneyPackageCommonHelper;
            this.branchOperationBalanceHelper = branchOperationBalanceHelper;
        }
        /// <summary>
        /// Returns null without touching the database unless at least one locker is set, at least
        /// one payment is non-zero, and each positive payment has its own locker. For example,
        /// PayVisa 100 with no VisaLockerId is rejected. Any later failure also returns null after
        /// rollback and logging.
        /// </summary>
        public override async Task<PatientMoneyPackageViewModel?> Insert(PatientMoneyPackageViewModel model, int clinicId, string clinicUserId)
        {
            if ((model.VisaLockerId == null && model.CashLockerId == null) || (model.PayVisa == 0 && model.PayCash == 0) || (model.PayVisa > 0 && model.VisaLockerId == null) || (model.PayCash > 0 && model.CashLockerId == null))
                return null;
            // Inside EditPatientMoneyPackage's transaction, the insert joins it instead of opening a second one.
            var transaction = db.Database.CurrentTransaction == null ? db.Database.BeginTransaction() : null;
            try
            {
                // These checks run inside the try, so any exception they raise is rolled back,
                // logged and turned into a null result.
                await CheckClinicUserClinicBranch(model.ClinicBranchId, clinicUserId);
                if (model.CashLockerId != null)
                    await CheckClinicUserClinicLocker(model.CashLockerId.Value, clinicUserId);
                if (model.VisaLockerId != null)
                    await CheckClinicUserClinicLocker(model.VisaLockerId.Value, clinicUserId);

                // CheckAdminPermission
                bool hasAdminPermission = await clinicUserSer.CheckPermission(clinicUserId, clinicId,PartTypeEnum.PatientMoneyPackage, PermissionTypeEnum.PatientMoneyPackageBackDate);
                // Without the back-date permission, the client's TransactionDate is discarded and
                // replaced with the branch's current local time.
                if (!hasAdminPermission)
                {
                    // add clinic branch utc offset to default transactionDate
                    var utcOffset = await GetUtcOffsetByClinicBranch(model.ClinicBranchId);
                    // The branch offset is stored as text. For example, "02:00" parses to two
                    // hours, so a UtcNow of 10:00 becomes 12:00. Text that does not parse throws,
                    // which makes Insert return null.
                    if (!TimeSpan.TryParse(utcOffset, out var offset))
                        throw new Exception("Invalid UTC offset format: " + utcOffset + ". Please check the stored value.");

                    model.TransactionDate = DateTime.UtcNow.Add(offset);
                }
                
                // One money transaction is created for each funded method. A locker with a zero
                // payment creates nothing, so the matching transaction id stays unset.
                if (model.VisaLockerId != null && model.PayVisa > 0)
                {
                    // Create the money transaction
                    var moneyTransaction = await clinicMoneyTransactionSer.Insert(
                        model.PayVisa,
                        0,
                        model.TransactionDate,
                        model.VisaLockerId.Value,
                        model.ClinicBranchId,
                        clinicId,
                        clinicUserId,
                        ClinicMoneyTransactionTypeEnum.BuyPackage
                    );
                    //link it to the patient receipt
                    model.VisaClinicMoneyTransactionId = moneyTransaction.ClinicMoneyTransactionId;
                }
                if (model.CashLockerId != null && model.PayCash > 0)
                {
                    // Create the money transaction
                    var moneyTransaction = await clinicMoneyTransactionSer.Insert(
                        model.PayCash,
                        0,
                        model.TransactionDate,
                        model.CashLockerId.Value,
                        model.ClinicBranchId,
                        clinicId,
                        clinicUserId,
                        ClinicMoneyTransactionTypeEnum.BuyPackage
                    );
                    //link it to the patient receipt
                    model.CashClinicMoneyTransactionId = moneyTransaction.ClinicMoneyTransactionId;
                }

                // Mapping happens after the transaction ids are written to the model, so the new
                // package row carries its links to the locker transactions.
                var data = Mapper.Map<PatientMoneyPackage>(model);
                data = await Set4C(data, clinicId, clinicUserId);
                data.CreatedByType = UserTypeEnum.Clinic;
                await db.PatientMoneyPackages.AddAsync(data);
                await db.SaveChangesAsync();

                // Commits only when this call opened the transaction. When it joined an outer one,
                // the caller decides whether to commit.
                if (transaction != null) await transaction.CommitAsync();
                return Mapper.Map<PatientMoneyPackageViewModel>(data);
            }
            catch (Exception ex)
            {
                // When the transaction was joined, nothing is rolled back here. The caller gets
                // null and must roll back itself, as EditPatientMoneyPackage does.
                if (transaction != null) await transaction.RollbackAsync();
                await LogError(ex, model);
                return null;
            }
            finally
            {
                transaction?.Dispose();
            }
        }
        /// <summary>
        /// Always throws: packages are listed through Search instead.
        /// </summary>
        public override Task<List<PatientMoneyPackageViewModel>> GetAll(int clinicId, string clinicUserId)
        {
            throw new Exception("you're not allowed to call this function");
        }
        /// <summary>
        /// Always throws: updates must use EditPatientMoneyPackage, which keeps the linked money
        /// transactions in step.
        /// </summary>
        public override Task<PatientMoneyPackageViewModel> Edit(PatientMoneyPackageViewModel model, int clinicId, string clinicUserId)
        {
            throw new Exception("you're not allowed to call this function");

        }
        /// <summary>
        /// A SalesBillId takes precedence and sends the call to the sales bill path. Otherwise an
        /// OperationRecordId is required, and without one the call returns false before any
        /// transaction is opened.
        /// </summary>
        public async Task<bool> PayWithPackage(PayWithPackageViewModel model, int clinicId, string clinicUserId)
        {
            if (model.SalesBillId.HasValue)
                return await PaySalesBillWithPackage(model, clinicId, clinicUserId);

            if (model.OperationRecordId == null)
                return false;

            var transaction = db.Database.BeginTransaction();
            try
            {
                // Filtering by clinic means a record from another clinic is reported as not found.
                var op = await db.OperationRecords
                    .FirstOrDefaultAsync(s => s.OperationRecordId == model.OperationRecordId && s.ClinicId == clinicId);

                if (op == null)
                    throw new Exception("Operation Record Not Found");

                // LoadPatientMoneyPackage does not filter by clinic, so the clinic is checked
                // here, and a mismatch gives the same message as a missing package.
                var pack = await LoadPatientMoneyPackage(model.PatientMoneyPackageId);
                if (pack.ClinicId != clinicId)
                    throw new Exception("Patient Money Package Not Found");

                var opPaid = await db.OperationRecordReceipts
                                       .Where(s => s.OperationRecordId == op.OperationRecordId)
                                       .SumAsync(s => s.Paid);

                // Outstanding amount is Cost × Count minus earlier receipts minus Discount. For
                // example, Cost 50, Count 3, paid 60 and Discount 10 leave 80.
                float remaining = op.Cost * op.Count - opPaid - op.Discount;
                // Returning inside the try leaves the transaction uncommitted. The finally block
                // disposes it, and nothing has been written.
                if (remaining <= 0)
                    return false;

                float remainigPackage = await GetRemainingPackageBalance(pack);
                if (remainigPackage <= 0)
                    return false;

                var receipt = new OperationRecordReceipt
                {
                    OperationRecordId = op.OperationRecordId,
                    ClinicId = clinicId,
                    CreatedDate = DateTime.UtcNow,
                    CreatedId = clinicUserId,
                    PatientMoneyPackageId = pack.PatientMoneyPackageId,
                    Code = await NextCode<OperationRecordReceipt>(clinicId),
                };
                // With 80 outstanding and 100 left in the package, the receipt is 80 and the
                // operation is marked paid. With only 30 left, the receipt is 30, the package is
                // marked consumed and the operation stays unpaid. An exact match of 80 marks the
                // operation paid but does not flag the package as consumed.
                if (remainigPackage >= remaining)
                {
                    receipt.Paid = remaining;
                    op.IsPaid = true;
                }
                else
                {

                    receipt.Paid = remainigPackage;
                    pack.IsConsumed = true;
                }

                await db.OperationRecordReceipts.AddAsync(receipt);

                // Add or update branch balance for user's branch
                await branchOperationBalanceHelper.TryAddAsync( receipt, pack.ClinicBranchId, op.ClinicBranchId,receipt.Paid, clinicId, clinicUserId);
                await db.SaveChangesAsync();

                // add operation to doctor ratio
                await doctorOperationRatioSer.UpdateDoctorRatio(op.OperationRecordId, clinicId, clinicUserId);
                await transaction.CommitAsync();
                return true;
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                await LogError(ex, model);
                return false;
            }
            finally
            {
                transaction?.Dispose();
            }
        }
        /// <summary>
        /// Same flow as the operation path, but the outstanding amount is the bill's net total
        /// after returns, and no branch balance or doctor ratio is touched.
        /// </summary>
        private async Task<bool> PaySalesBillWithPackage(PayWithPackageViewModel model, int clinicId, string clinicUserId)
        {
            var transaction = db.Database.BeginTransaction();
            try
            {
                // The item and return-item navigations are loaded because the net total is
                // computed in memory from them.
                var bill = await db.SalesBills
                    .Include(s => s.SalesBillItem)
                    .Include(s => s.ReturnedSalesBill)
                        .ThenInclude(r => r.ReturnedSalesBillItem)
                            .ThenInclude(ri => ri.SalesBillItem)
                    .FirstOrDefaultAsync(s => s.SalesBillId == model.SalesBillId && s.ClinicId == clinicId);

                if (bill == null)
                    throw new Exception("Sales Bill Not Found");

                var pack = await LoadPatientMoneyPackage(model.PatientMoneyPackageId);
                if (pack.ClinicId != clinicId)
                    throw new Exception("Patient Money Package Not Found");

                var paid = await db.SalesBillReceipts
                                       .Where(s => s.SalesBillId == bill.SalesBillId)
                                       .SumAsync(s => s.Paid);

                // Net total is the items' Count × (ItemPrice − ItemDiscount) minus the same amount
                // for returned items, priced from their original sale line. For example, 2×(30−5)
                // + 1×20 = 70, and returning one of the first item gives 70 − 25 = 45.
                float netTotal = bill.SalesBillItem.Sum(i => i.Count * (i.ItemPrice - i.ItemDiscount))
                               - bill.ReturnedSalesBill.SelectMany(r => r.ReturnedSalesBillItem).Sum(ri => ri.Count * (ri.SalesBillItem.ItemPrice - ri.SalesBillItem.ItemDiscount));

                // Continuing the example, earlier receipts of 20 leave 25 to pay.
                float remainigCost = netTotal - paid;
                

                if (remainigCost <= 0)
                    return false;

                float remainigPackage = await GetRemainingPackageBalance(pack);
                if (remainigPackage <= 0)
                    return false;

                var receipt = new SalesBillReceipt
                {
                    SalesBillId = bill.SalesBillId,
                    ClinicId = clinicId,
                    CreatedDate = DateTime.UtcNow,
                    CreatedId = clinicUserId,
                    PatientMoneyPackageId = pack.PatientMoneyPackageId,
                    Code = await NextCode<SalesBillReceipt>(clinicId),
                };

                // If the package covers the whole rest, the receipt is exactly the amount owed.
                // Otherwise it takes the whole remaining balance and the package is marked
                // consumed.
                if (remainigPackage >= remainigCost)
                {
                    receipt.Paid = remainigCost;
                }
                else
                {
                    receipt.Paid = remainigPackage;
                    pack.IsConsumed = true;
                }

                await db.SalesBillReceipts.AddAsync(receipt);
                await db.SaveChangesAsync();

                // Paid status is recomputed in both directions with a 0.01 margin for float
                // rounding. For example, net 45 with 20 + 24.995 paid reaches 44.995 ≥ 44.99, so
                // the bill is marked paid. A second save is needed because the receipt was saved
                // first.
                bill.IsPaid = (paid + receipt.Paid) >= (netTotal-0.01f);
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
            finally
            {
                transaction?.Dispose();
            }
        }
        /// <summary>
        /// Throws when the id is unknown. There is no clinic filter, so each caller compares
        /// ClinicId itself. Returns are included because the balance calculation subtracts them.
        /// </summary>
        private async Task<PatientMoneyPackage> LoadPatientMoneyPackage(int patientMoneyPackageId)
        {
            return await db.PatientMoneyPackages
                .Include(s => s.ReturnedPatientMoneyPackage)
                .FirstOrDefaultAsync(s => s.PatientMoneyPackageId == patientMoneyPackageId)
                ?? throw new Exception("Patient Money Package Not Found");
        }
        /// <summary>
        /// Remaining balance = PayVisa + PayCash + PayRedemption minus everything paid from the
        /// package on operations, sales bills and bundles, minus returned money. For example, 100 +
        /// 50 + 10 − 40 − 20 − 30 − 5 = 65.
        /// </summary>
        private async Task<float> GetRemainingPackageBalance(PatientMoneyPackage pack)
        {
            var usingOperation = await db.OperationRecordReceipts
                .Where(s => s.PatientMoneyPackageId == pack.PatientMoneyPackageId)
                .SumAsync(s => s.Paid);
            var usingSalesBill = await db.SalesBillReceipts
                .Where(s => s.PatientMoneyPackageId == pack.PatientMoneyPackageId)
                .SumAsync(s => s.Paid);
            var usingBundle = await db.PatientBundlePatientPackages
                .Where(s => s.PatientMoneyPackageId == pack.PatientMoneyPackageId)
                .SumAsync(s => s.Paid);
            return pack.PayVisa + pack.PayCash + pack.PayRedemption
                 - usingOperation
                 - usingSalesBill
                 - usingBundle
                 - pack.ReturnedPatientMoneyPackage.Sum(s => s.Money);
        }
        /// <summary>
        /// Applies the same input rules as Insert and also requires a package id. It opens its own
        /// transaction, which Insert then joins on the delete-and-reinsert branch.
        /// </summary>
        public async Task<bool> EditPatientMoneyPackage(PatientMoneyPackageViewModel model, int clinicId, string clinicUserId)
        {
            if (model.PatientMoneyPackageId == null || model == null || (model.VisaLockerId == null && model.CashLockerId == null) || (model.PayVisa == 0 && model.PayCash == 0) || (model.PayVisa > 0 && model.VisaLockerId == null) || (model.PayCash > 0 && model.CashLockerId == null))
                return false;
            var transaction = db.Database.BeginTransaction();
            try
            {
                await CheckClinicUserClinicBranch(model.ClinicBranchId, clinicUserId);
                if (model.CashLockerId != null)
                    await CheckClinicUserClinicLocker(model.CashLockerId.Value, clinicUserId);
                if (model.VisaLockerId != null)
                    await CheckClinicUserClinicLocker(model.VisaLockerId.Value, clinicUserId);
                // The package is loaded through the base GetById with the clinic id. The same
                // object is later changed and saved, or passed to removal, so it is treated as a
                // tracked entity.
                var data = await GetById(model.PatientMoneyPackageId.Value, clinicId);

                if (data == null)
                    throw new Exception("Patient Money Package not found");

                // CheckAdminPermission
                bool hasAdminPermission = await clinicUserSer.CheckPermission(clinicUserId, clinicId, PartTypeEnum.PatientMoneyPackage, PermissionTypeEnum.PatientMoneyPackageBackDate);
                // Without the back-date permission, the stored date is kept no matter what the
                // client sent.
                if (!hasAdminPermission)
                {
                    //override the transactionDate to be the data.transactionDate
                    model.TransactionDate = data.TransactionDate;
                }
                // Redemption is not part of either total, so only the visa and cash parts decide
                // which branch is taken below.
                var totalPaid = model.PayVisa + model.PayCash;
                var oldTotal = data.PayVisa + data.PayCash;
                // A package counts as used if any operation receipt, sales bill receipt or bundle
                // payment in this clinic references it.
                var hasPackagePaid = await db.OperationRecordReceipts.AnyAsync(s => s.ClinicId == clinicId && s.PatientMoneyPackageId == model.PatientMoneyPackageId)
                    || await db.SalesBillReceipts.AnyAsync(s => s.ClinicId == clinicId && s.PatientMoneyPackageId == model.PatientMoneyPackageId)
                    || await db.PatientBundlePatientPackages.AnyAsync(s => s.ClinicId == clinicId && s.PatientMoneyPackageId == model.PatientMoneyPackageId);
                // visa cash and transaction date editable - if the new paid is not smaller than the old paid or the package is not used inside any receipt
                if (oldTotal <= totalPaid || !hasPackagePaid)
                {
                    data.ModifiedId = clinicUserId;
                    data.ModifiedDate = DateTime.UtcNow;
                    data.ModifiedByType = UserTypeEnum.Clinic;
                    data.Notes = model.Notes;
                    data.PatientVisaTypeId = model.PatientVisaTypeId;
                    data.PayCash = model.PayCash;
                    data.PayVisa = model.PayVisa;
                    data.TransactionDate = model.TransactionDate;
                    // Do not touch redemption points when editing
                    await db.SaveChangesAsync();
                    // edit linked transaction for cash 
                    var cashTransaction = await db.ClinicMoneyTransactions.FirstOrDefaultAsync(a => a.ClinicId == clinicId && a.ClinicBranchId == model.ClinicBranchId
                     && a.ClinicMoneyTransactionId == data.CashClinicMoneyTransactionId
                     && a.TransactionTypeId == ClinicMoneyTransactionTypeEnum.BuyPackage);
                    if (cashTransaction != null)
                    {
                        // The existing transaction takes the new cash amount even when that amount
                        // is 0. It is kept rather than removed.
                        cashTransaction.In = model.PayCash;
                        cashTransaction.Out = 0;
                        cashTransaction.ModifiedId = clinicUserId;
                        cashTransaction.ModifiedDate = DateTime.UtcNow;
                        cashTransaction.ModifiedByType = UserTypeEnum.Clinic;
                        cashTransaction.TransactionDate = model.TransactionDate;
                        await db.SaveChangesAsync();
                    }
                    else
                    {
                        if (model.CashLockerId != null && model.PayCash > 0)
                        {
                            // Create the money transaction
                            var moneyTransaction = await clinicMoneyTransactionSer.Insert(
                                model.PayCash,
                                0,
                                model.TransactionDate,
                                model.CashLockerId.Value,
                                model.ClinicBranchId,
                                clinicId,
                                clinicUserId,
                                ClinicMoneyTransactionTypeEnum.BuyPackage
                            );
                            //link it to the patient receipt
                            data.CashClinicMoneyTransactionId = model.CashClinicMoneyTransactionId = moneyTransaction.ClinicMoneyTransactionId;
                        }
                    }
                    // edit linked transaction for visa
                    var visaTransaction = await db.ClinicMoneyTransactions.FirstOrDefaultAsync(a => a.ClinicId == clinicId && a.ClinicBranchId == model.ClinicBranchId
                     && a.ClinicMoneyTransactionId == data.VisaClinicMoneyTransactionId
                     && a.TransactionTypeId == ClinicMoneyTransactionTypeEnum.BuyPackage);
                    if (visaTransaction != null)
                    {
                        visaTransaction.TransactionDate = model.TransactionDate;
                        visaTransaction.In = model.PayVisa;
                        visaTransaction.Out = 0;
                        visaTransaction.ModifiedId = clinicUserId;
                        visaTransaction.ModifiedByType = UserTypeEnum.Clinic;
                        visaTransaction.ModifiedDate = DateTime.UtcNow;
                        await db.SaveChangesAsync();
                    }
                    else
                    {
                        if (model.VisaLockerId != null && model.PayVisa > 0)
                        {
                            // Create the money transaction
                            var moneyTransaction = await clinicMoneyTransactionSer.Insert(
                                model.PayVisa,
                                0,
                                model.TransactionDate,
                                model.VisaLockerId.Value,
                                model.ClinicBranchId,
                                clinicId,
                                clinicUserId,
                                ClinicMoneyTransactionTypeEnum.BuyPackage
                            );
                            //link it to the patient receipt
                            data.VisaClinicMoneyTransactionId = model.VisaClinicMoneyTransactionId = moneyTransaction.ClinicMoneyTransactionId;
                        }
                    }
                }
                else
                {
                    // hard delete & try create a new one - if the new paid is smaller than the old paid and the package is used inside a receipt
                    await DeleteCore(model.PatientMoneyPackageId.Value, clinicId);
                    // Cleared so that the inserted package is created as a new row rather than
                    // carrying the id of the deleted one.
                    model.PatientMoneyPackageId = null;
                    // Insert sees this method's open transaction and joins it, so the delete and
                    // the new insert commit or roll back together.
                    var newPackage = await Insert(model, clinicId, clinicUserId);
                    if (newPackage == null)
                    {
                        // Insert has already logged its failure and left the rollback to this
                        // caller. Rolling back here also undoes the delete above.
                        await transaction.RollbackAsync();
                        return false;
                    }

                }
                // Saves changes still pending from the in-place branch, such as new transaction
                // ids written to data.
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
            finally
            {
                transaction?.Dispose();
            }
        }
        /// <summary>
        /// Wraps DeleteCore in a transaction. DeleteCore's false result for a missing package is
        /// not checked, so that case still commits and returns true.
        /// </summary>
        public override async Task<bool> Delete(int id, int clinicId, string clinicUserId)
        {
            var transaction = db.Database.BeginTransaction();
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
            finally
            {
                transaction?.Dispose();
            }
        }
        /// <summary>
        /// The CommissionView permission, not the back-date one, is passed to the helper. Any
        /// exception is logged and returns null.
        /// </summary>
        public async Task<SearchResponseViewModel> Search(PatientMoneyPackageSearchModel model, int clinicId, string clinicUserId)
        {
            try
            {
                // CheckAdminPermission
                bool hasAdminPermission = await clinicUserSer.CheckPermission(clinicUserId, clinicId, PartTypeEnum.PatientMoneyPackage, PermissionTypeEnum.CommissionView);
                return await patientMoneyPackageCommonHelper.Search(model, clinicId, hasAdminPermission);
            }
            catch (Exception ex)
            {
                await LogError(ex, model);
                return null;
            }
        }
        /// <summary>
        /// Unlike PayWithPackage, the package is filtered by clinic in the query itself. A bundle
        /// with any return or settlement row is rejected before any money is applied.
        /// </summary>
        public async Task<bool> PayBundleWithPackage(PayWithPackageViewModel model, int clinicId, string clinicUserId)
        {
            var transaction = db.Database.BeginTransaction();
            try
            {
                // checks
                var Bundle = await db.PatientBundles
                     .FirstOrDefaultAsync(s => s.PatientBundleId == model.PatientBundleId && s.ClinicId == clinicId);

                if (Bundle == null)
                    throw new Exception("Package Offer Not Found");
                if (await db.ReturnedPatientBundles.AnyAsync(r => r.ClinicId == clinicId && r.PatientBundleId == Bundle.PatientBundleId)) { throw new Exception("Cannot pay with package to a refunded/settled bundle"); }
                var Pack = await db.PatientMoneyPackages
                    .Include(s => s.ReturnedPatientMoneyPackage)
                    .FirstOrDefaultAsync(s => s.PatientMoneyPackageId == model.PatientMoneyPackageId && s.ClinicId == clinicId);
                if (Pack == null)
                    throw new Exception("Patient Money Package Not Found");

                // Direct cash and visa payments on the bundle and earlier package payments are
                // both subtracted from its total price.
                var PaidPayment = await db.PatientBundlePayments
                                       .Where(s => s.PatientBundleId == Bundle.PatientBundleId)
                                       .SumAsync(s => s.PayCash + s.PayVisa);
                // logic
                var paid = await db.PatientBundlePatientPackages
                                       .Where(s => s.PatientBundleId == Bundle.PatientBundleId)
                                       .SumAsync(s => s.Paid);

                // Computed as double. For example, TotalPrice 300, direct payments 100 and package
                // payments 50 leave 150.
                double remainigCost = Bundle.TotalPrice - PaidPayment - paid;
                
                if (remainigCost <= 0)
                    return false;

                float remainigPackage = await GetRemainingPackageBalance(Pack);
                if (remainigPackage <= 0)
                    return false;

                var receipt = new PatientBundlePatientPackage
                {
                    PatientBundleId = Bundle.PatientBundleId,
                    ClinicId = clinicId,
                    CreatedDate = DateTime.UtcNow,
                    CreatedId = clinicUserId,
                    PatientMoneyPackageId = Pack.PatientMoneyPackageId,
                    Code = await NextCode<PatientBundlePatientPackage>(clinicId)
                };
                // If the package covers the rest, the payment is that amount, narrowed to float.
                // Otherwise the whole remaining balance is used and the package is marked
                // consumed. Bundles have no paid flag to update here.
                if (remainigPackage >= remainigCost)
                {
                    receipt.Paid = (float)remainigCost;
                }
                else
                {
                    receipt.Paid = remainigPackage;
                    Pack.IsConsumed = true;
                }
                await db.PatientBundlePatientPackages.AddAsync(receipt);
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
            finally
            {
                transaction?.Dispose();
            }

        }
        /// <summary>
        /// Removes one package payment from a bundle and recomputes the package's consumed flag.
        /// The same refund or settlement rule as PayBundleWithPackage blocks it.
        /// </summary>
        public async Task<bool> DeleteBundlePaymentWithPackage(int id, int clinicId, string clinicUserId)
        {
            var transaction = db.Database.BeginTransaction();
            try
            {
                // The package and its returns are included with the payment row, and the row is
                // matched by both clinic and id.
                var bundlePackage = await db.PatientBundlePatientPackages
                    .Include(s => s.PatientMoneyPackage)
                        .ThenInclude(p => p.ReturnedPatientMoneyPackage)
                    .Where(s => s.ClinicId == clinicId && s.PatientBundlePatientPackageId == id)
                    .OrderByDescending(s => s.PatientBundlePatientPackageId)
                    .FirstOrDefaultAsync();

                if (bundlePackage == null)
                    throw new Exception("Bundle package payment not found");

                var patientBundleId = bundlePackage.PatientBundleId;

                if (await db.ReturnedPatientBundles.AnyAsync(r => r.ClinicId == clinicId && r.PatientBundleId == patientBundleId)) { throw new Exception("Cannot delete bundle package payment after refund/settlement"); }

                // The package id is copied before the row is removed, because it is still needed
                // for the recalculation below.
                var packageId = bundlePackage.PatientMoneyPackageId;

                db.PatientBundlePatientPackages.Remove(bundlePackage);
                // Saved before the recalculation, so that the summed bundle payments no longer
                // include the deleted row.
                await db.SaveChangesAsync();

                // Runs inside the same transaction, so a failure there also restores the deleted
                // payment.
                await ResetPackageConsumedStatus(packageId, clinicId);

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
        /// Sets IsConsumed from PayVisa + PayCash + PayRedemption minus operation receipts, bundle
        /// payments and returns. For example, 150 − 100 − 50 − 0 = 0 gives true, and after a 50
        /// bundle payment is removed, 50 gives false. Does nothing if the package is not found in
        /// this clinic.
        /// </summary>
        private async Task ResetPackageConsumedStatus(int patientMoneyPackageId, int clinicId)
        {
            var pack = await db.PatientMoneyPackages
                .Include(s => s.ReturnedPatientMoneyPackage)
                .FirstOrDefaultAsync(s => s.PatientMoneyPackageId == patientMoneyPackageId && s.ClinicId == clinicId);
            if (pack == null) return;

            var paidOnBundles = await db.PatientBundlePatientPackages
                .Where(s => s.PatientMoneyPackageId == patientMoneyPackageId)
                .SumAsync(s => s.Paid);

            var paidOnOperation = await db.OperationRecordReceipts
                .Where(s => s.PatientMoneyPackageId == patientMoneyPackageId)
                .SumAsync(s => s.Paid);

            var returned = pack.ReturnedPatientMoneyPackage.Sum(s => s.Money);

            var remaining = pack.PayVisa + pack.PayCash + pack.PayRedemption
                - paidOnOperation - paidOnBundles - returned;

            pack.IsConsumed = remaining <= 0;
            await db.SaveChangesAsync();
        }
        /// <summary>
        /// Does not open or commit a transaction, so callers must wrap it. Returns false when no
        /// package matches the id in this clinic.
        /// </summary>
        private async Task<bool> DeleteCore(int id, int clinicId)
        {
            var data = await GetById(id, clinicId);
            if (data == null)
                return false;

            // reset isPaid for any linked operation records
            var linkedReceipts = await db.OperationRecordReceipts
                .Where(s => s.ClinicId == clinicId && s.PatientMoneyPackageId == id).ToListAsync();
            // A receipt is removed, and its operation marked unpaid, only when the operation
            // record is found in this clinic.
            foreach (var item in linkedReceipts)
            {
                var record = await db.OperationRecords
                    .FirstOrDefaultAsync(s => s.OperationRecordId == item.OperationRecordId && s.ClinicId == clinicId);
                if (record != null)
                {
                    record.IsPaid = false;
                    db.OperationRecordReceipts.Remove(item);
                }
            }
            // reset isPaid for any linked sales bills, and drop the bundle payments made with the package
            var linkedSalesBillReceipts = await db.SalesBillReceipts.Include(s => s.SalesBill)
                .Where(s => s.ClinicId == clinicId && s.PatientMoneyPackageId == id).ToListAsync();
            // Each linked bill is marked unpaid and its receipt removed. The navigation loaded by
            // Include is what allows the flag to be set here.
            foreach (var item in linkedSalesBillReceipts)
            {
                item.SalesBill.IsPaid = false;
                db.SalesBillReceipts.Remove(item);
            }
            // Bundle payments are removed without changing anything on the bundles themselves.
            db.PatientBundlePatientPackages.RemoveRange(db.PatientBundlePatientPackages.Where(s => s.ClinicId == clinicId && s.PatientMoneyPackageId == id));

            // Delete linked money transactions first
            var moneyReceipts = await db.ReturnedPatientMoneyPackages
                .Where(s => s.PatientMoneyPackageId == id).ToListAsync();
            // Each return row is removed and saved before its A9_ReturnedPatientMoneyPackage money
            // transaction is removed through the transaction service.
            foreach (var item in moneyReceipts)
            {
                // remove the money tran
                db.ReturnedPatientMoneyPackages.Remove(item);
                await db.SaveChangesAsync();
                await clinicMoneyTransactionSer.Remove(
                    clinicId,
                    item.ClinicMoneyTransactionId,
                    ClinicMoneyTransactionTypeEnum.A9_ReturnedPatientMoneyPackage
                );
            }

            // The original BuyPackage transactions are removed only when the package holds their
            // ids. A side that was never funded has nothing to remove.
            if (data.VisaClinicMoneyTransactionId != null)
            {
                await clinicMoneyTransactionSer.Remove(
                    clinicId,
                    data.VisaClinicMoneyTransactionId.Value,
                    ClinicMoneyTransactionTypeEnum.BuyPackage
                );
            }
            if (data.CashClinicMoneyTransactionId != null)
            {
                await clinicMoneyTransactionSer.Remove(
                    clinicId,
                    data.CashClinicMoneyTransactionId.Value,
                    ClinicMoneyTransactionTypeEnum.BuyPackage
                );
            }
            // Now delete the package
            db.PatientMoneyPackages.Remove(data);
            // This single save also applies the earlier receipt, paid-flag and bundle-payment
            // changes that were still pending.
            await db.SaveChangesAsync();
            return true;
        }
    }
}
