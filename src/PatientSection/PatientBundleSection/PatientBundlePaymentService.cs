/*
 * Records cash and card (visa) payments against a patient bundle and pairs each payment with up to
 * two clinic money transactions held in lockers the user may use. Insert and Edit work inside one
 * database transaction. They check branch and locker access, settle the transaction date, and
 * reject bundles that have been returned or would be overpaid, using PaidOnBundle. Then they
 * create or update the money transactions, save through the base service and set the bundle's
 * IsLock flag. Delete removes the linked money transactions before the payment itself. Failures
 * are logged and reported as null or false, not thrown to the caller.
 */
namespace ClinicService.PatientSection.PatientBundleSection;

using AutoMapper;
using Chronicle.Services;
using ClinicModel.PatientSection.PatientBundleSection;
using ClinicService.ClinicSection;
using ClinicService.ClinicUserSection;
using HealthyPlusCore.Enums;
using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Helpers;
using HealthyPlusModel;
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.PatientSection.PatientBundleSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

/// <summary>
/// Builds on the base business service and reuses its Insert, Edit, Delete, GetById and logging,
/// adding the money-transaction and permission steps around them.
/// </summary>
public class PatientBundlePaymentService : BaseBusinessService<PatientBundlePayment, PatientBundlePaymentViewModel>, IPatientBundlePaymentService
{
    /// <summary>
    /// Creates and removes the locker money transactions that back each payment amount.
    /// </summary>
    private readonly IClinicMoneyTransactionService clinicMoneyTransactionService;
    /// <summary>
    /// Used for the basicPatientOffer permission checks that decide audit visibility and
    /// transaction dates.
    /// </summary>
    private readonly IClinicUserService clinicUserService;

    public PatientBundlePaymentService(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IMapper mapper, IClinicMoneyTransactionService clinicMoneyTransactionService, IClinicUserService clinicUserService, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor)
    : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
    {
        this.clinicMoneyTransactionService = clinicMoneyTransactionService;
        this.clinicUserService = clinicUserService;
    }

    /// <summary>
    /// Throws on every call, so callers must read payments per bundle through GetByPatientBundelId
    /// instead.
    /// </summary>
    public override Task<List<PatientBundlePaymentViewModel>> GetAll(int clinicId, string clinicUserId) => throw new Exception("you're not allowed to call this function");

    public async Task<dynamic?> GetByPatientBundelId(int patientBundelId, int clinicId, string clinicUserId)
    {
        try
        {
            // Checked once before the query and used as a constant in the projection, so each
            // row's User is null when the caller lacks View permission.
            bool check = await clinicUserService.CheckPermission(clinicUserId, clinicId, PartTypeEnum.basicPatientOffer, PermissionTypeEnum.View);
            // Returns only this clinic's payments for the bundle. A payment may use just one
            // locker, so each locker name is null-guarded. No payments gives an empty list.
            return (await db.PatientBundlePayments.Include(x => x.VisaLocker)
                    .Include(x => x.CashLocker)
                    .Include(x => x.Created)
                    .Include(x => x.Modified)
                    .Include(x => x.ClinicBranch)
                    .Where(z => z.PatientBundleId == patientBundelId && z.ClinicId == clinicId)
                    .Select(s => new
                    {
                        s.PatientBundlePaymentId,
                        s.PatientBundleId,
                        s.PatientVisaTypeId,

                        s.PayCash,
                        s.PayVisa,
                        s.Notes,
                        s.TransactionDate,
                        s.Code,
                        s.ClinicBranchId,
                        ClinicBranch = s.ClinicBranch.Name,

                        VisaLocker = s.VisaLocker != null ? s.VisaLocker.Name : null,
                        CashLocker = s.CashLocker != null ? s.CashLocker.Name : null,

                        s.VisaClinicMoneyTransactionId,
                        s.CashClinicMoneyTransactionId,
                        s.CashLockerId,
                        s.VisaLockerId,

                        User = check ? new
                        {
                            CreatedDate = s.CreatedDate,
                            CreatedName = s.Created.Name,
                            ModifiedDate = s.ModifiedDate,
                            ModifiedName = s.Modified != null ? s.Modified.Name : null
                        } : null
                    }).AsNoTracking()
                    .ToListAsync());
        }
        catch (Exception ex)
        {
            // A null result means the query failed, while an empty list means the bundle has no
            // payments.
            await LogError(ex, patientBundelId);
            return null;
        }
    }

    public async Task<dynamic?> GetByPatientBundelPackageId(int patientBundelId, int clinicId, string clinicUserId)
    {
        try
        {
            bool check = await clinicUserService.CheckPermission(clinicUserId, clinicId, PartTypeEnum.basicPatientOffer, PermissionTypeEnum.View);
            // Lists the packages linked to the bundle. Their Paid values are the package part of
            // the total that PaidOnBundle adds up.
            return (await db.PatientBundlePatientPackages.Where(z => z.PatientBundleId == patientBundelId && z.ClinicId == clinicId).Select(s => new
            {
                s.PatientBundlePatientPackageId,
                s.PatientBundleId,
                s.PatientMoneyPackageId,
                s.Notes,
                s.CreatedDate,
                s.Code,
                s.Paid,
                User = check ? new
                {
                    CreatedDate = s.CreatedDate,
                    CreatedName = s.Created.Name,
                    ModifiedDate = s.ModifiedDate,
                    ModifiedName = s.Modified != null ? s.Modified.Name : null
                } : null,
                ClinicBranch = s.PatientMoneyPackage.ClinicBranch.Name
            }).AsNoTracking()
                .ToListAsync());
        }
        catch (Exception ex)
        {
            // As with payments, null signals an error here, not an absence of packages.
            await LogError(ex, patientBundelId);
            return null;
        }
    }

    /// <summary>
    /// Adds one payment and its money transactions, and returns the saved view model or null on any
    /// rejection or error.
    /// </summary>
    public override async Task<PatientBundlePaymentViewModel?> Insert(PatientBundlePaymentViewModel model, int clinicId, string clinicUserId)
    {
        // && binds tighter than ||, so this rejects a payment with no locker at all or with both
        // amounts zero, before any transaction is opened. For example, CashLockerId 3 with PayCash
        // 0 and PayVisa 0 returns null.
        if (model.VisaLockerId == null && model.CashLockerId == null || (model.PayVisa == 0 && model.PayCash == 0))
        {
            return null;
        }
        // Writes made on this context from here on are undone by the rollback in the catch block
        // if any later step throws.
        IDbContextTransaction transaction = db.Database.BeginTransaction();
        try
        {
            // Branch and locker access are checked before any write, and each locker is checked
            // only when it is set.
            await CheckClinicUserClinicBranch(model.ClinicBranchId, clinicUserId);
            if (model.CashLockerId != null)
            {
                await CheckClinicUserClinicLocker((int)model.CashLockerId, clinicUserId);
            }

            if (model.VisaLockerId != null)
            {
                await CheckClinicUserClinicLocker((int)model.VisaLockerId, clinicUserId);
            }

            // Users without Add permission cannot choose the date. It becomes the current UTC time
            // shifted by the branch offset, so an offset of "02:00" at 10:00 UTC gives 12:00.
            // Users with Add permission keep the date they sent.
            if (!await clinicUserService.CheckPermission(clinicUserId, clinicId, PartTypeEnum.basicPatientOffer, PermissionTypeEnum.Add))
            {
                string offset = await GetUtcOffsetByClinicBranch(model.ClinicBranchId);

                if (!TimeSpan.TryParse(offset, out TimeSpan clinicOffset))
                {
                    // A stored offset that TimeSpan cannot parse aborts the whole insert through
                    // the catch block.
                    throw new Exception("Invalid UTC offset format: " + offset + ". Please check the stored value.");
                }

                model.TransactionDate = DateTime.UtcNow.Add(clinicOffset);
            }
            // The bundle must exist under this clinic. Its TotalPrice sets the limit that the
            // payments may not pass.
            var Bundle = await db.PatientBundles.FirstOrDefaultAsync(s => s.PatientBundleId == model.PatientBundleId && s.ClinicId == clinicId) ?? throw new Exception("Package Offer Not Found");

            // Any returned-bundle row for this bundle blocks new payments.
            if (await db.ReturnedPatientBundles.AnyAsync(r => r.ClinicId == clinicId && r.PatientBundleId == Bundle.PatientBundleId))
            {
                throw new Exception("Cannot add payments to a refunded/settled bundle");
            }

            // Remaining is the price minus the new amounts minus everything already paid. With
            // TotalPrice 1000 and 600 already paid, cash 300 plus visa 200 gives -100 and is
            // rejected, while visa 100 gives 0 and passes.
            var Remaining = Bundle.TotalPrice - model.PayCash - model.PayVisa - await PaidOnBundle(Bundle.PatientBundleId, clinicId);

            if (Remaining < 0)
            {
                throw new Exception("money more than price");
            }

            // Catches cases that the first guard lets through, such as PayVisa 50 sent with only a
            // cash locker.
            if ((model.PayVisa > 0 && model.VisaLockerId == null) || (model.PayCash > 0 && model.CashLockerId == null))
            {
                throw new Exception("Amount given without a locker");
            }

            // A money transaction is created for each side only when that side has an amount, and
            // its id is put on the model so the base insert stores the link.
            if (model.VisaLockerId != null && model.PayVisa > 0)
            {
                var transVisa = await clinicMoneyTransactionService.Insert(model.PayVisa, 0, model.TransactionDate, model.VisaLockerId.Value, model.ClinicBranchId, clinicId, clinicUserId, ClinicMoneyTransactionTypeEnum.Bundle);
                model.VisaClinicMoneyTransactionId = transVisa.ClinicMoneyTransactionId;
            }

            if (model.CashLockerId != null && model.PayCash > 0)
            {
                var transCash = await clinicMoneyTransactionService.Insert(model.PayCash, 0, model.TransactionDate, model.CashLockerId.Value, model.ClinicBranchId, clinicId, clinicUserId, ClinicMoneyTransactionTypeEnum.Bundle);
                model.CashClinicMoneyTransactionId = transCash.ClinicMoneyTransactionId;
            }

            // A null from the base insert is turned into an exception so the money transactions
            // above are rolled back as well.
            var result = await base.Insert(model, clinicId, clinicUserId) ?? throw new Exception("Errro in base Insert of PatientBundlePayment");

            // The bundle is read again and its IsLock flag set after the payment is saved.
            var transaction2 = await db.PatientBundles.FirstOrDefaultAsync(x => x.PatientBundleId == model.PatientBundleId && x.ClinicId == clinicId);
            if (transaction2 != null)
            {
                transaction2.IsLock = true;
                await db.SaveChangesAsync();
            }

            await transaction.CommitAsync();
            return result;
        }
        catch (Exception ex)
        {
            // Rolls back, logs the submitted model and reports failure as null.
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
    /// Updates a payment in place, keeps its links to existing money transactions and creates
    /// missing ones when an amount is now given.
    /// </summary>
    public override async Task<PatientBundlePaymentViewModel?> Edit(PatientBundlePaymentViewModel model, int clinicId, string clinicUserId)
    {
        // Same guard as Insert, plus the payment id must be present.
        if (model.PatientBundlePaymentId == null || ((model.VisaLockerId == null && model.CashLockerId == null) || (model.PayVisa == 0 && model.PayCash == 0)))
        {
            return null;
        }
        IDbContextTransaction transaction = db.Database.BeginTransaction();
        try
        {
            await CheckClinicUserClinicBranch(model.ClinicBranchId, clinicUserId);
            if (model.CashLockerId != null)
            {
                await CheckClinicUserClinicLocker((int)model.CashLockerId, clinicUserId);
            }

            if (model.VisaLockerId != null)
            {
                await CheckClinicUserClinicLocker((int)model.VisaLockerId, clinicUserId);
            }
            // Without Add permission the stored transaction date is kept, so such users cannot
            // move an existing payment in time.
            if (!await clinicUserService.CheckPermission(clinicUserId, clinicId, PartTypeEnum.basicPatientOffer, PermissionTypeEnum.Add))
            {
                var oldModel = await GetById(model.PatientBundlePaymentId.Value, clinicId) ?? throw new Exception("PatientBundlePayment Not Found");
                model.TransactionDate = oldModel!.TransactionDate;
            }

            // Casting to double? makes a missing bundle come back as null, which the ?? turns into
            // an error instead of a price of 0.
            var BundlePrice = await db.PatientBundles.Where(b => b.PatientBundleId == model.PatientBundleId && b.ClinicId == clinicId).Select(b => (double?)b.TotalPrice).FirstOrDefaultAsync()
                ?? throw new Exception("Package Offer Not Found");

            if (await db.ReturnedPatientBundles.AnyAsync(r => r.ClinicId == clinicId && r.PatientBundleId == model.PatientBundleId))
            {
                throw new Exception("Cannot edit payments of a refunded/settled bundle");
            }

            // Link ids are taken from the stored row rather than the request, so the payment stays
            // tied to the transactions it already owns.
            var storedPayment = await db.PatientBundlePayments.AsNoTracking().FirstOrDefaultAsync(x => x.PatientBundlePaymentId == model.PatientBundlePaymentId && x.ClinicId == clinicId) ?? throw new Exception("PatientBundlePayment Not Found");
            model.CashClinicMoneyTransactionId = storedPayment.CashClinicMoneyTransactionId;
            model.VisaClinicMoneyTransactionId = storedPayment.VisaClinicMoneyTransactionId;

            // This payment is excluded from PaidOnBundle so its old amounts are not counted twice.
            // With price 1000, other payments 400, and this payment raised from 300 to 500, the
            // result is 1000-500-400=100 and passes, where counting it twice would give -200.
            if (BundlePrice - model.PayCash - model.PayVisa - await PaidOnBundle(model.PatientBundleId, clinicId, model.PatientBundlePaymentId) < 0)
            {
                throw new Exception("money more than price");
            }

            // An existing cash transaction of type Bundle is overwritten with the new amount and
            // date. If PayCash is now 0, it stays with In 0.
            var transCash = await db.ClinicMoneyTransactions.FirstOrDefaultAsync(a => a.ClinicId == clinicId && a.ClinicMoneyTransactionId == model.CashClinicMoneyTransactionId && a.TransactionTypeId == ClinicMoneyTransactionTypeEnum.Bundle);
            if (transCash != null)
            {
                transCash.In = model.PayCash;
                transCash.Out = 0;
                transCash.ModifiedId = clinicUserId;
                transCash.ModifiedDate = DateTime.UtcNow;
                transCash.TransactionDate = model.TransactionDate;
                transCash.ModifiedByType = UserTypeEnum.ClinicUser;
                await db.SaveChangesAsync();
            }
            else
            {
                // Only when no linked cash transaction exists is a new one created, and only if a
                // cash locker and a positive amount are given.
                if (model.CashLockerId != null && model.PayCash > 0)
                {
                    var transVisa = await clinicMoneyTransactionService.Insert(model.PayCash, 0, model.TransactionDate, model.CashLockerId.Value, model.ClinicBranchId, clinicId, clinicUserId, ClinicMoneyTransactionTypeEnum.Bundle);
                    model.CashClinicMoneyTransactionId = transVisa.ClinicMoneyTransactionId;
                }
            }

            // The visa side follows the same update-or-create rule as cash.
            var transVisa2 = await db.ClinicMoneyTransactions.FirstOrDefaultAsync(a => a.ClinicId == clinicId && a.ClinicMoneyTransactionId == model.VisaClinicMoneyTransactionId && a.TransactionTypeId == ClinicMoneyTransactionTypeEnum.Bundle);
            if (transVisa2 != null)
            {
                transVisa2.TransactionDate = model.TransactionDate;
                transVisa2.In = model.PayVisa;
                transVisa2.Out = 0;
                transVisa2.ModifiedId = clinicUserId;
                transVisa2.ModifiedDate = DateTime.UtcNow;
                transVisa2.ModifiedByType = UserTypeEnum.ClinicUser;
                await db.SaveChangesAsync();
            }
            else
            {
                if (model.VisaLockerId != null && model.PayVisa > 0)
                {
                    var transVisa = await clinicMoneyTransactionService.Insert(model.PayVisa, 0, model.TransactionDate, model.VisaLockerId.Value, model.ClinicBranchId, clinicId, clinicUserId, ClinicMoneyTransactionTypeEnum.Bundle);
                    model.VisaClinicMoneyTransactionId = transVisa.ClinicMoneyTransactionId;
                }
            }

            // As in Insert, a null from the base edit becomes an exception so every
            // money-transaction change is rolled back.
            var result = await base.Edit(model, clinicId, clinicUserId) ?? throw new Exception("Errro in base Edit of PatientBundlePayment");
            // The bundle's IsLock flag is set again after each successful edit.
            var transaction2 = await db.PatientBundles.FirstOrDefaultAsync(x => x.PatientBundleId == model.PatientBundleId && x.ClinicId == clinicId);
            if (transaction2 != null)
            {
                transaction2.IsLock = true;
                await db.SaveChangesAsync();
            }

            await transaction.CommitAsync();
            return result;
        }
        catch (Exception ex)
        {
            // Any failure undoes the work, logs the model and returns null.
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
    /// What a bundle has been paid so far: its linked packages and its payments in this clinic,
    /// leaving out the payment being edited.
    /// </summary>
    private async Task<float> PaidOnBundle(int patientBundleId, int clinicId, int? exceptPaymentId = null)
        => await db.PatientBundlePatientPackages.Where(s => s.PatientBundleId == patientBundleId).SumAsync(s => s.Paid)
            + await db.PatientBundlePayments.Where(s => s.PatientBundleId == patientBundleId && s.ClinicId == clinicId && s.PatientBundlePaymentId != exceptPaymentId).SumAsync(s => s.PayCash + s.PayVisa);

    /// <summary>
    /// Deletes a payment with its linked money transactions, and returns false on any failure.
    /// </summary>
    public override async Task<bool> Delete(int id, int clinicId, string clinicUserId)
    {
        IDbContextTransaction transaction = db.Database.BeginTransaction();
        try
        {
            // The payment must belong to this clinic, or nothing is removed.
            var trans = await db.PatientBundlePayments.FirstOrDefaultAsync(x => x.PatientBundlePaymentId == id && x.ClinicId == clinicId) ?? throw new Exception("PatientBundlePayment Not Found");

            // Each linked money transaction is removed before the payment row, and an unset link
            // is skipped.
            if (trans.VisaClinicMoneyTransactionId != null)
            {
                await clinicMoneyTransactionService.Remove(clinicId, (int)trans.VisaClinicMoneyTransactionId, ClinicMoneyTransactionTypeEnum.Bundle);
            }

            if (trans.CashClinicMoneyTransactionId != null)
            {
                await clinicMoneyTransactionService.Remove(clinicId, (int)trans.CashClinicMoneyTransactionId, ClinicMoneyTransactionTypeEnum.Bundle);
            }

            // A failed base delete throws so that the removals of the money transactions above are
            // rolled back.
            if (!await base.Delete(id, clinicId, clinicUserId))
            {
                throw new Exception("Error in Delete Base Delete of PatientBundlePayment");
            }

            // Saves pending changes on this context before the commit makes them final.
            await db.SaveChangesAsync();
            await transaction.CommitAsync();
            return true;
        }
        catch (Exception ex)
        {
            // Rolls back, logs the payment id and reports failure as false.
            await transaction.RollbackAsync();
            await LogError(ex, id);
            return false;
        }
        finally
        {
            transaction?.Dispose();
        }
    }
}
