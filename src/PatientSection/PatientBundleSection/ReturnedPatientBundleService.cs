/*
 * Records money refunded to patients from a prepaid bundle, and previews how much of a bundle can
 * still be refunded. GetSettlementPreview and CheckBalance both use CalculateSettlement. It works
 * on a bundle that LoadPatientBundle has loaded with its payments, package payments, consumption,
 * transfers and earlier refunds. Insert and Edit validate the amounts, enforce that limit and keep
 * one outgoing drawer transaction per payment type through the money transaction service. Delete
 * removes those transactions and then the refund. Each write method runs inside a database
 * transaction, rolls back and logs on any exception, and returns null or false instead of
 * throwing.
 */
using ClinicModel.PatientSection.PatientBundleSection;
using ClinicService.ClinicSection;
using ClinicService.ClinicUserSection;
using ClinicService.Security;
using Chronicle.Services;
using HealthyPlusCore.Enums;
using HealthyPlusCore.Enums.Table;
using HealthyPlusModel;
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.PatientSection.PatientBundleSection;
using Microsoft.AspNetCore.Http;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ClinicService.PatientSection.PatientBundleSection
{
    public class ReturnedPatientBundleService : BaseBusinessService<ReturnedPatientBundle, ReturnedPatientBundleViewModel>, IReturnedPatientBundleService
    {
        /// <summary>
        /// Used for the bundle edit-permission checks.
        /// </summary>
        private IClinicUserService clinicUserService;
        /// <summary>
        /// Creates and removes the drawer money transactions that back each refund.
        /// </summary>
        private IClinicMoneyTransactionService clinicMoneyTransactionService;

        public ReturnedPatientBundleService(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IMapper mapper, IClinicUserService clinicUserSer, IClinicMoneyTransactionService clinicMoneyTransactionSer, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor) : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
            clinicUserService = clinicUserSer;
            clinicMoneyTransactionService = clinicMoneyTransactionSer;
        }

        /// <summary>
        /// Listing all refunds of a clinic is blocked: every call throws, whatever the arguments.
        /// </summary>
        public override Task<List<ReturnedPatientBundleViewModel>> GetAll(int clinicId, string clinicUserId)
        {
            throw new Exception("you're not allowed to call this function");
        }

        /// <summary>
        /// Returns null both when no bundle with this id exists in the clinic and when loading or
        /// calculating fails, so callers cannot tell the two apart. A failure is logged with the
        /// bundle id.
        /// </summary>
        public async Task<PatientBundleSettlementPreviewModel?> GetSettlementPreview(int patientBundleId, int clinicId)
        {
            try
            {
                var bundle = await LoadPatientBundle(patientBundleId, clinicId);
                return bundle == null ? null : CalculateSettlement(bundle);
            }
            catch (Exception ex)
            {
                await LogError(ex, patientBundleId);
                return null;
            }
        }

        public override async Task<ReturnedPatientBundleViewModel?> Insert(ReturnedPatientBundleViewModel model, int clinicId, string clinicUserId)
        {
            // A refund needs at least one drawer, a non-zero amount and no negative part, or
            // nothing is saved.
            if ((model.VisaLockerId == null && model.CashLockerId == null) || (model.PayVisa == 0 && model.PayCash == 0) || model.PayCash < 0 || model.PayVisa < 0) return null;

            // The database writes below, including the bundle update, are committed together only
            // after every check passes. Any exception rolls them back.
            var transaction = db.Database.BeginTransaction();

            try
            {
                // The bundle is loaded with every collection CalculateSettlement needs. A missing
                // bundle, or one from another clinic, throws and ends in the rollback path.
                var bundle = await LoadPatientBundle(model.PatientBundleId, clinicId) ?? throw new Exception("Patient Bundle Not Found");

                // After the guard above neither amount can be negative, so <= 0 here means zero. A
                // zero part drops its drawer, and on the card side also its card type, so no empty
                // transaction is written.
                if (model.PayCash <= 0) model.CashLockerId = null;
                if (model.PayVisa <= 0)
                {
                    model.VisaLockerId = null;
                    model.PatientVisaTypeId = null;
                }

                // Money is set before CheckBalance, which compares PayCash + PayVisa with the
                // refundable limit and throws if it is exceeded. For example, with a limit of 250,
                // 200 cash plus 100 card throws.
                model.Money = model.PayCash + model.PayVisa;
                CheckBalance(bundle, model);

                // Each drawer that will pay out is checked against the current user before any
                // money is moved.
                if (model.CashLockerId != null)
                    await CheckClinicUserClinicLocker(model.CashLockerId.Value, clinicUserId);
                if (model.VisaLockerId != null)
                    await CheckClinicUserClinicLocker(model.VisaLockerId.Value, clinicUserId);

                // Users without edit rights on bundles cannot choose the date: it is replaced with
                // the current time in the branch's time zone.
                if (!await clinicUserService.CheckPermission(clinicUserId, clinicId, PartTypeEnum.PatientBundle, PermissionTypeEnum.Edit))
                {
                    var utcOffset = await GetUtcOffsetByClinicBranch(model.ClinicBranchId);
                    // The stored offset must parse as a TimeSpan. For example, "02:00" gives two
                    // hours, so a refund at 10:00 UTC is dated 12:00. An unparsable value throws
                    // and the refund is rolled back.
                    if (!TimeSpan.TryParse(utcOffset, out var offset))
                        throw new Exception($"Invalid UTC offset format: {utcOffset}. Please check the stored value.");
                    model.TransactionDate = DateTime.UtcNow.Add(offset);
                }

                // Each transaction is written with In 0 and the amount as Out, because refunded
                // money leaves the drawer. Its id is kept on the refund so Edit and Delete can
                // find it later.
                if (model.VisaLockerId != null && model.PayVisa > 0)
                {
                    var visaMoneyTransaction = await clinicMoneyTransactionService.Insert(0, model.PayVisa, model.TransactionDate, model.VisaLockerId.Value, bundle.ClinicBranchId, clinicId, clinicUserId, ClinicMoneyTransactionTypeEnum.PatientBundle);
                    model.VisaClinicMoneyTransactionId = visaMoneyTransaction.ClinicMoneyTransactionId;
                }

                if (model.CashLockerId != null && model.PayCash > 0)
                {
                    var cashMoneyTransaction = await clinicMoneyTransactionService.Insert(0, model.PayCash, model.TransactionDate, model.CashLockerId.Value, bundle.ClinicBranchId, clinicId, clinicUserId, ClinicMoneyTransactionTypeEnum.PatientBundle);
                    model.CashClinicMoneyTransactionId = cashMoneyTransaction.ClinicMoneyTransactionId;
                }

                // The refund row is saved only after both transaction ids have been set on the
                // model.
                var result = await base.Insert(model, clinicId, clinicUserId);

                // Any refund, whatever its amount, locks the bundle and marks it consumed.
                bundle.IsLock = true;
                bundle.IsConsumed = true;
                bundle.PatientBundleStatus = PatientBundleStatusEnum.Consumed;
                bundle.ModifiedId = clinicUserId;
                bundle.ModifiedDate = DateTime.UtcNow;
                await db.SaveChangesAsync();

                await transaction.CommitAsync();
                return result;
            }
            catch (Exception ex)
            {
                // Every failure, including a refused balance check, ends here: the database work
                // is undone, the model is logged and null is returned.
                await transaction.RollbackAsync();
                await LogError(ex, model);
                return null;
            }
            finally
            {
                transaction?.Dispose();
            }
        }

        public override async Task<ReturnedPatientBundleViewModel?> Edit(ReturnedPatientBundleViewModel model, int clinicId, string clinicUserId)
        {
            // Same guard as Insert, plus a required id, since an edit needs an existing refund to
            // update.
            if (model.ReturnedPatientBundleId == null || (model.VisaLockerId == null && model.CashLockerId == null) || (model.PayVisa == 0 && model.PayCash == 0) || model.PayCash < 0 || model.PayVisa < 0) return null;

            var transaction = db.Database.BeginTransaction();

            try
            {
                // Same zero-part normalisation as in Insert, so that a part reduced to zero loses
                // its drawer.
                if (model.PayCash <= 0) model.CashLockerId = null;
                if (model.PayVisa <= 0)
                {
                    model.VisaLockerId = null;
                    model.PatientVisaTypeId = null;
                }

                if (model.CashLockerId != null)
                    await CheckClinicUserClinicLocker(model.CashLockerId.Value, clinicUserId);
                if (model.VisaLockerId != null)
                    await CheckClinicUserClinicLocker(model.VisaLockerId.Value, clinicUserId);

                // The stored refund is loaded so the edit-rights check sees the saved record. If
                // the user lacks rights, null is returned and the finally block disposes the
                // transaction without committing it.
                var data = await GetById(model.ReturnedPatientBundleId.Value, clinicId) ?? throw new Exception("Returned Patient Bundle not found");
                if (!await EditPermissionRegistry.CanEditEntityAsync(clinicUserService, clinicUserId, clinicId, data)) return null;

                // The bundle is taken from the stored refund, not from the model, so an edit
                // cannot move a refund to another bundle.
                var bundle = await LoadPatientBundle(data.PatientBundleId, clinicId) ?? throw new Exception("Patient Bundle Not Found");
                // CheckBalance adds this refund's stored Money back to the limit, because
                // CalculateSettlement already counts it as returned. A refund of 50 checked
                // against a limit of 250 may therefore rise to 300.
                model.Money = model.PayCash + model.PayVisa;
                CheckBalance(bundle, model);

                // Without edit rights, the date stays as it was first recorded.
                if (!await clinicUserService.CheckPermission(clinicUserId, clinicId, PartTypeEnum.PatientBundle, PermissionTypeEnum.Edit))
                    model.TransactionDate = data.TransactionDate;

                // Only these fields are copied from the model. The bundle id and the linked
                // transaction ids keep their stored values unless they are replaced below.
                data.ModifiedId = clinicUserId;
                data.ModifiedDate = DateTime.UtcNow;
                data.Notes = model.Notes;
                data.Money = model.Money;
                data.PayCash = model.PayCash;
                data.PayVisa = model.PayVisa;
                data.PatientVisaTypeId = model.PatientVisaTypeId;
                data.CashLockerId = model.CashLockerId;
                data.VisaLockerId = model.VisaLockerId;
                data.TransactionDate = model.TransactionDate;
                await db.SaveChangesAsync();

                // The existing drawer transaction is found by the id stored on the refund. It must
                // belong to this clinic and the bundle's branch and be of the bundle type, and it
                // is overwritten in place.
                var cashMoneyTransaction = await db.ClinicMoneyTransactions
                    .FirstOrDefaultAsync(a => a.ClinicId == clinicId &&
                        a.ClinicBranchId == bundle.ClinicBranchId &&
                        a.ClinicMoneyTransactionId == data.CashClinicMoneyTransactionId &&
                        a.TransactionTypeId == ClinicMoneyTransactionTypeEnum.PatientBundle);
                // When the cash part has dropped to zero, the model's drawer is null, so the old
                // drawer is kept and Out becomes 0. The transaction stays linked rather than being
                // removed.
                if (cashMoneyTransaction != null)
                {
                    cashMoneyTransaction.ModifiedId = clinicUserId;
                    cashMoneyTransaction.ModifiedDate = DateTime.UtcNow;
                    cashMoneyTransaction.In = 0;
                    cashMoneyTransaction.Out = model.PayCash;
                    cashMoneyTransaction.ClinicLockerId = model.CashLockerId ?? cashMoneyTransaction.ClinicLockerId;
                    cashMoneyTransaction.TransactionDate = model.TransactionDate;
                    cashMoneyTransaction.ModifiedByType = UserTypeEnum.ClinicUser;
                    await db.SaveChangesAsync();
                }
                else if (model.CashLockerId != null && model.PayCash > 0)
                {
                    // No linked transaction matched, for example for a refund first made by card
                    // alone that now also pays cash. A new transaction is created and its id is
                    // linked to the refund.
                    var newCashTransaction = await clinicMoneyTransactionService.Insert(0, model.PayCash, model.TransactionDate, model.CashLockerId.Value, bundle.ClinicBranchId, clinicId, clinicUserId, ClinicMoneyTransactionTypeEnum.PatientBundle);
                    data.CashClinicMoneyTransactionId = newCashTransaction.ClinicMoneyTransactionId;
                }

                // The card side follows the same update-or-create rule as the cash side.
                var visaMoneyTransaction = await db.ClinicMoneyTransactions
                    .FirstOrDefaultAsync(a => a.ClinicId == clinicId &&
                        a.ClinicBranchId == bundle.ClinicBranchId &&
                        a.ClinicMoneyTransactionId == data.VisaClinicMoneyTransactionId &&
                        a.TransactionTypeId == ClinicMoneyTransactionTypeEnum.PatientBundle);
                if (visaMoneyTransaction != null)
                {
                    visaMoneyTransaction.ModifiedId = clinicUserId;
                    visaMoneyTransaction.ModifiedDate = DateTime.UtcNow;
                    visaMoneyTransaction.In = 0;
                    visaMoneyTransaction.Out = model.PayVisa;
                    visaMoneyTransaction.ClinicLockerId = model.VisaLockerId ?? visaMoneyTransaction.ClinicLockerId;
                    visaMoneyTransaction.TransactionDate = model.TransactionDate;
                    visaMoneyTransaction.ModifiedByType = UserTypeEnum.ClinicUser;
                    await db.SaveChangesAsync();
                }
                else if (model.VisaLockerId != null && model.PayVisa > 0)
                {
                    var newVisaTransaction = await clinicMoneyTransactionService.Insert(0, model.PayVisa, model.TransactionDate, model.VisaLockerId.Value, bundle.ClinicBranchId, clinicId, clinicUserId, ClinicMoneyTransactionTypeEnum.PatientBundle);
                    data.VisaClinicMoneyTransactionId = newVisaTransaction.ClinicMoneyTransactionId;
                }
                // Persists any transaction ids assigned to data in the create branches above.
                await db.SaveChangesAsync();

                await transaction.CommitAsync();

                // The refund is read back after the commit so the caller receives the saved state.
                return await GetById(data.ReturnedPatientBundleId, clinicId, clinicUserId);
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
        /// Returns false both when no refund with this id exists in the clinic and when any removal
        /// fails.
        /// </summary>
        public override async Task<bool> Delete(int id, int clinicId, string clinicUserId)
        {
            var transaction = db.Database.BeginTransaction();
            try
            {
                var data = await db.ReturnedPatientBundles.FirstOrDefaultAsync(x => x.ReturnedPatientBundleId == id && x.ClinicId == clinicId);
                if (data == null) return false;

                // All three kinds of linked transaction are removed before the refund row, inside
                // the same transaction, so a failure partway through undoes the database writes.
                if (data.VisaClinicMoneyTransactionId != null)
                    await clinicMoneyTransactionService.Remove(clinicId, data.VisaClinicMoneyTransactionId.Value, ClinicMoneyTransactionTypeEnum.PatientBundle);

                if (data.CashClinicMoneyTransactionId != null)
                    await clinicMoneyTransactionService.Remove(clinicId, data.CashClinicMoneyTransactionId.Value, ClinicMoneyTransactionTypeEnum.PatientBundle);

                if (data.ClinicMoneyTransactionId != null)
                    await clinicMoneyTransactionService.Remove(clinicId, data.ClinicMoneyTransactionId.Value, ClinicMoneyTransactionTypeEnum.PatientBundle);

                // The bundle's lock and consumed flags, set on insert, are not changed here.
                db.ReturnedPatientBundles.Remove(data);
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
        /// Filtering by clinic as well as id makes a bundle from another clinic read as not found.
        /// The includes are the collections CalculateSettlement reads, including each bundle item's
        /// operation for its cost.
        /// </summary>
        private async Task<PatientBundle?> LoadPatientBundle(int patientBundleId, int clinicId)
        {
            return await db.PatientBundles
                .Include(s => s.Bundle).ThenInclude(b => b.BundleItem).ThenInclude(bi => bi.Operation)
                .Include(s => s.PatientBundlePayment)
                .Include(s => s.PatientBundlePatientPackage)
                .Include(s => s.PatientBundleConsuming)
                .Include(s => s.PatientBundleItemTransfer)
                .Include(s => s.ReturnedPatientBundle)
                .FirstOrDefaultAsync(s => s.PatientBundleId == patientBundleId && s.ClinicId == clinicId);
        }

        /// <summary>
        /// Reads only the loaded bundle; it touches no database and changes nothing.
        /// </summary>
        internal static PatientBundleSettlementPreviewModel CalculateSettlement(PatientBundle bundle)
        {
            // totalCash counts cash and card payments, that is, all money taken through drawers.
            // Package payments are added separately into totalPaid.
            var totalCash = bundle.PatientBundlePayment.Sum(p => p.PayCash + p.PayVisa);
            var totalPaidCash = bundle.PatientBundlePayment.Sum(p => p.PayCash);
            var totalPaidVisa = bundle.PatientBundlePayment.Sum(p => p.PayVisa);
            var totalPaidPackage = bundle.PatientBundlePatientPackage.Sum(p => p.Paid);
            var totalPaid = totalCash + totalPaidPackage;
            // Sums every earlier refund of this bundle, including one that is being edited.
            var totalAlreadyReturned = bundle.ReturnedPatientBundle.Sum(r => r.Money);

            var items = new List<PatientBundleSettlementItemModel>();
            float totalNormalConsumedCost = 0;
            double totalConsuming = 0, totalTransfer = 0;

            // For each item, the used quantity is consumed plus transferred units, priced at the
            // operation's normal cost. For example, 2 consumed and 1 transferred at a cost of 100
            // gives 300.
            foreach (var bundleItem in bundle.Bundle.BundleItem)
            {
                var consuming = bundle.PatientBundleConsuming
                    .Where(c => c.BundleItemId == bundleItem.BundleItemId).Sum(c => c.Consuming);
                var transfer = bundle.PatientBundleItemTransfer
                    .Where(t => t.BundleItemId == bundleItem.BundleItemId).Sum(t => t.TransferValue);
                var normalCost = (float)((consuming + transfer) * bundleItem.Operation.Cost);
                totalNormalConsumedCost += normalCost;
                totalConsuming += consuming;
                totalTransfer += transfer;

                items.Add(new PatientBundleSettlementItemModel
                {
                    BundleItemId = bundleItem.BundleItemId,
                    OperationName = bundleItem.Operation.Name,
                    NormalOperationCost = bundleItem.Operation.Cost,
                    Consuming = consuming,
                    Transfer = transfer,
                    NormalConsumedCost = normalCost
                });
            }

            // With nothing consumed or transferred, everything paid, less earlier refunds, is
            // refundable and nothing is owed.
            var allUnused = totalConsuming == 0 && totalTransfer == 0;
            float suggestedRefund, amountOwed;
            if (allUnused)
            {
                suggestedRefund = totalPaid - totalAlreadyReturned;
                amountOwed = 0;
            }
            else
            {
                // Otherwise the normal price of what was used is kept. Paid 600, used 300 and
                // already returned 50 suggests a refund of 250. If usage is 700 against 600 paid,
                // the refund is 0 and 100 is owed.
                suggestedRefund = totalPaid > totalNormalConsumedCost ? totalPaid - totalNormalConsumedCost - totalAlreadyReturned : 0;
                amountOwed = totalNormalConsumedCost > totalPaid ? totalNormalConsumedCost - totalPaid : 0;
            }
            // Earlier refunds can push the suggestion below zero, so it is clamped at zero.
            if (suggestedRefund < 0) suggestedRefund = 0;
            // Capped by the drawer money not yet returned. With 500 paid in cash and card and 50
            // returned, at most 450 can go out, even when package payments raise the suggestion
            // above that.
            var maxCashRefund = Math.Min(suggestedRefund, totalCash - totalAlreadyReturned);
            if (maxCashRefund < 0) maxCashRefund = 0;

            // MaxVisaRefund gets the same value as MaxCashRefund, so one cap covers cash and card
            // together.
            return new PatientBundleSettlementPreviewModel
            {
                PatientBundleId = bundle.PatientBundleId,
                TotalPaid = totalPaid,
                TotalPaidCash = totalPaidCash,
                TotalPaidVisa = totalPaidVisa,
                TotalPaidPackage = totalPaidPackage,
                TotalAlreadyReturned = totalAlreadyReturned,
                TotalConsuming = (float)totalConsuming,
                TotalTransfer = (float)totalTransfer,
                NormalConsumedCost = totalNormalConsumedCost,
                SuggestedRefund = suggestedRefund,
                AmountOwed = amountOwed,
                MaxCashRefund = maxCashRefund,
                MaxVisaRefund = maxCashRefund,
                IsFullyUnused = allUnused,
                Items = items
            };
        }

        /// <summary>
        /// Throws rather than returning a result, so Insert and Edit roll back through their catch
        /// blocks.
        /// </summary>
        private static void CheckBalance(PatientBundle bundle, ReturnedPatientBundleViewModel model)
        {
            var settlement = CalculateSettlement(bundle);
            float previousReturnedMoney = 0;
            // The id is only set on edit; on insert the limit is just MaxCashRefund.
            if (model.ReturnedPatientBundleId != null)
            {
                var previous = bundle.ReturnedPatientBundle.FirstOrDefault(r => r.ReturnedPatientBundleId == model.ReturnedPatientBundleId.Value);
                if (previous != null) previousReturnedMoney = previous.Money;
            }

            float availableLimit = settlement.MaxCashRefund + previousReturnedMoney;
            if (model.PayCash + model.PayVisa > availableLimit)
                throw new Exception("Patient Bundle 'The amount cannot be returned if it is not in the balance'");
        }
    }
}
