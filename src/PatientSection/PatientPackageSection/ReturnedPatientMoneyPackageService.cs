/*
 * Records refunds of money taken back out of a patient money package, each tied to a clinic money
 * transaction of type A9_ReturnedPatientMoneyPackage. Insert, Edit and Delete each run inside one
 * database transaction, so the refund row and its money transaction are committed or rolled back
 * together. Insert and Edit first load the package for the caller's clinic, reject redemption
 * packages and call CheckBalance to cap the amount, then create or update the linked money
 * transaction. Users without the AD permission on A7_ClinicMoneyTransaction cannot pick the
 * transaction date. Any exception is rolled back and logged, and the caller gets null or false
 * instead.
 */
using AutoMapper;
using ClinicModel.PatientSection.PatientPackageSection;
using ClinicService.ClinicSection;
using ClinicService.ClinicUserSection;
using ClinicService.Security;
using Chronicle.Services;
using HealthyPlusCore.Enums;
using HealthyPlusCore.Enums.Table;
using HealthyPlusModel;
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.PatientSection.PatientPackageSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ClinicService.PatientSection.PatientPackageSection
{
    /// <summary>
    /// Works together with IClinicUserService for permission checks and
    /// IClinicMoneyTransactionService for creating and removing the cash movement.
    /// </summary>
    public class ReturnedPatientMoneyPackageService : BaseBusinessService<ReturnedPatientMoneyPackage, ReturnedPatientMoneyPackageViewModel>,
        IReturnedPatientMoneyPackageService
    {
        readonly IClinicUserService _clinicUserSer;
        readonly IClinicMoneyTransactionService _clinicMoneyTransactionSer;

        public ReturnedPatientMoneyPackageService(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IMapper mapper, IClinicUserService clinicUserSer, IClinicMoneyTransactionService clinicMoneyTransactionSer, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor) : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
            _clinicUserSer = clinicUserSer;
            _clinicMoneyTransactionSer = clinicMoneyTransactionSer;
        }

        public override Task<List<ReturnedPatientMoneyPackageViewModel>> GetAll(int clinicId, string clinicUserId)
        {
            // Listing is disabled for this entity: the override throws whatever clinic or user is
            // passed.
            throw new Exception("you're not allowed to call this function");
        }

        public override async Task<ReturnedPatientMoneyPackageViewModel> Insert(ReturnedPatientMoneyPackageViewModel model, int clinicId, string clinicUserId)
        {
            // The money transaction insert and the base insert share this transaction, so a
            // failure in the second also undoes the first.
            using (IDbContextTransaction transaction = db.Database.BeginTransaction())
            {
                try
                {
                    // The two Includes are required by CheckBalance. Filtering on clinicId means a
                    // package id from another clinic is treated as not found.
                    var package = await db.PatientMoneyPackages.Include(s => s.OperationRecordReceipt).Include(s => s.ReturnedPatientMoneyPackage).Where(s => s.PatientMoneyPackageId == model.PatientMoneyPackageId && s.ClinicId == clinicId).FirstOrDefaultAsync()
                        ?? throw new Exception("Patient Money Packages Not Found");

                    if (package.IsRedemption)
                    {
                        throw new Exception("Redemption packages cannot be returned.");
                    }

                    CheckBalance(package, model);

                    await CheckClinicUserClinicLocker(model.ClinicLockerId, clinicUserId);

                    // Without the AD permission, the client's date is ignored and replaced with
                    // the branch's local time. For example, a stored offset of "03:00" parses to 3
                    // hours, so 10:00 UTC becomes 13:00.
                    if (!await _clinicUserSer.CheckPermission(clinicUserId, clinicId, PartTypeEnum.A7_ClinicMoneyTransaction, PermissionTypeEnum.AD))
                    {
                        var utcOffset = await GetUtcOffsetByClinicBranch(model.ClinicBranchId);
                        // An unparsable offset throws, which reaches the catch block and rolls the
                        // transaction back.
                        if (!TimeSpan.TryParse(utcOffset, out var offsetTimeSpan))
                        {
                            throw new Exception($"Invalid UTC offset format: {utcOffset}. Please check the stored value.");
                        }

                        model.TransactionDate = DateTime.UtcNow.Add(offsetTimeSpan);
                    }

                    // The arguments 0 and model.Money match the In = 0 and Out = Money that Edit
                    // writes, so the refund is booked as money leaving the locker.
                    var clinicMoneyTran = await _clinicMoneyTransactionSer.Insert(0, model.Money, model.TransactionDate, model.ClinicLockerId, package.ClinicBranchId, clinicId, clinicUserId,
                        ClinicMoneyTransactionTypeEnum.A9_ReturnedPatientMoneyPackage);

                    // The id is set on the model before base.Insert so the saved refund row is
                    // linked to the transaction just created.
                    model.ClinicMoneyTransactionId = clinicMoneyTran.ClinicMoneyTransactionId;

                    var result = await base.Insert(model, clinicId, clinicUserId);

                    await transaction.CommitAsync();

                    return result;
                }
                catch (Exception ex)
                {
                    // Validation failures thrown above end here too, so callers only see null and
                    // must not expect an exception.
                    await transaction.RollbackAsync();
                    await LogError(ex, model);
                    return null;
                }
            }
        }

        public override async Task<ReturnedPatientMoneyPackageViewModel> Edit(ReturnedPatientMoneyPackageViewModel model, int clinicId, string clinicUserId)
        {
            // Without an id there is nothing to edit, so the method returns before opening a
            // transaction.
            if (model.ReturnedPatientMoneyPackageId == null) return null;

            using (IDbContextTransaction transaction = db.Database.BeginTransaction())
            {
                try
                {
                    await CheckClinicUserClinicLocker(model.ClinicLockerId, clinicUserId);

                    var package = await db.PatientMoneyPackages.Include(s => s.OperationRecordReceipt).Include(s => s.ReturnedPatientMoneyPackage).Where(s => s.PatientMoneyPackageId == model.PatientMoneyPackageId && s.ClinicId == clinicId).FirstOrDefaultAsync()
                        ?? throw new Exception("Patient Money Packages Not Found");

                    if (package.IsRedemption)
                    {
                        throw new Exception("Redemption packages cannot be returned.");
                    }

                    CheckBalance(package, model);

                    // The tracked entity is loaded here so the assignments below are persisted by
                    // SaveChangesAsync.
                    var data = await GetById(model.ReturnedPatientMoneyPackageId.Value, clinicId) ?? throw new Exception("Returned Patient Money Package not found");

                    // Returning here leaves the transaction uncommitted; disposing it at the end
                    // of the using block rolls it back, and nothing has been written yet.
                    if (!await EditPermissionRegistry.CanEditEntityAsync(_clinicUserSer, clinicUserId, clinicId, data)) return null;

                    if (!await _clinicUserSer.CheckPermission(clinicUserId, clinicId, PartTypeEnum.A7_ClinicMoneyTransaction, PermissionTypeEnum.AD))
                    {
                        // Without the AD permission, the stored date is kept, so the date cannot
                        // be changed by editing.
                        model.TransactionDate = data.TransactionDate;
                    }

                    data.ModifiedId = clinicUserId;
                    data.ModifiedDate = DateTime.UtcNow;
                    data.Notes = model.Notes;
                    data.Money = model.Money;
                    data.ClinicLockerId = model.ClinicLockerId;
                    data.TransactionDate = model.TransactionDate;

                    await db.SaveChangesAsync();

                    // The existing transaction must match the clinic, the package's branch, the
                    // stored id and the A9 type. If it does not, a new one is created below.
                    var clinicMoneyTran = await db.ClinicMoneyTransactions.FirstOrDefaultAsync(a => a.ClinicId == clinicId && a.ClinicBranchId == package.ClinicBranchId && a.ClinicMoneyTransactionId == data.ClinicMoneyTransactionId
                        && a.TransactionTypeId == ClinicMoneyTransactionTypeEnum.A9_ReturnedPatientMoneyPackage);

                    if (clinicMoneyTran != null)
                    {
                        clinicMoneyTran.ModifiedId = clinicUserId;
                        clinicMoneyTran.ModifiedDate = DateTime.UtcNow;
                        clinicMoneyTran.In = 0;
                        clinicMoneyTran.Out = model.Money;
                        clinicMoneyTran.ClinicLockerId = model.ClinicLockerId;
                        clinicMoneyTran.TransactionDate = model.TransactionDate;
                        clinicMoneyTran.ModifiedByType = UserTypeEnum.ClinicUser;

                        await db.SaveChangesAsync();
                    }
                    else
                    {
                        var newClinicMoneyTran = await _clinicMoneyTransactionSer.Insert(0, model.Money, model.TransactionDate, model.ClinicLockerId, package.ClinicBranchId, clinicId, clinicUserId,
                            ClinicMoneyTransactionTypeEnum.A9_ReturnedPatientMoneyPackage);
                        
                        // Both the entity and the model get the new id, and the SaveChangesAsync
                        // that follows persists the link on the refund row.
                        data.ClinicMoneyTransactionId = model.ClinicMoneyTransactionId = newClinicMoneyTran.ClinicMoneyTransactionId;
                    }

                    await db.SaveChangesAsync();

                    await transaction.CommitAsync();

                    // The record is reloaded through the overload that takes clinicUserId, and
                    // that result is returned instead of the edited entity.
                    return await GetById(data.ReturnedPatientMoneyPackageId, clinicId, clinicUserId);
                }
                catch (Exception ex)
                {
                    await transaction.RollbackAsync();
                    await LogError(ex, model);
                    return null;
                }
            }
        }

        public override async Task<bool> Delete(int id, int clinicId, string clinicUserId)
        {
            // Removing the refund and its money transaction share one transaction, so neither is
            // deleted without the other.
            using (IDbContextTransaction transaction = db.Database.BeginTransaction())
            {
                try
                {
                    var data = await GetById(id, clinicId);

                    // An id that is unknown or belongs to another clinic returns false. The
                    // transaction is disposed without a commit.
                    if (data == null) return false;

                    db.ReturnedPatientMoneyPackages.Remove(data);
                    await db.SaveChangesAsync();

                    // The linked transaction is removed by id and A9 type, after the refund row is
                    // saved as deleted.
                    await _clinicMoneyTransactionSer.Remove(clinicId, data.ClinicMoneyTransactionId, ClinicMoneyTransactionTypeEnum.A9_ReturnedPatientMoneyPackage);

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
        }

        /// <summary>
        /// Requires OperationRecordReceipt and ReturnedPatientMoneyPackage to be loaded, as both
        /// callers do through Include. An empty list sums to 0.
        /// </summary>
        static void CheckBalance(PatientMoneyPackage package, ReturnedPatientMoneyPackageViewModel model)
        {
            // Excluding the refund's own id lets an edit replace its old amount rather than count
            // it twice. For example, with a limit of 150 and this refund already at 100, the edit
            // can still set it to 150. On Insert the id is null, so every existing refund is
            // counted.
            var receivedMoney = package.OperationRecordReceipt.Sum(s => s.Paid)
                + package.ReturnedPatientMoneyPackage.Where(s => s.ReturnedPatientMoneyPackageId != model.ReturnedPatientMoneyPackageId).Sum(s => s.Money);
            var packageRemain = (package.PayCash + package.PayVisa + package.PayRedemption);

            // The refundable amount is PayCash + PayVisa + PayRedemption minus the receipts paid
            // and the package's other refunds. With 500 + 300 + 0 and receipts of 650, the limit
            // is 150: 150 passes, 151 throws.
            if (model.Money > (packageRemain - receivedMoney))
            {
                throw new Exception("Patient Money Packages 'The amount cannot be returned if it is not in the balance'");
            }
        }
    }
}
