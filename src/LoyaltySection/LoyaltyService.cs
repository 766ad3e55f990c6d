/*
 * Runs a clinic loyalty program on a ledger of patient point transactions. Paid operation or sales
 * bill receipts add PointsIn rows, redemptions add PointsOut rows, and a balance is recomputed
 * each time as the sum of PointsIn minus the sum of PointsOut. Earning reads the clinic's Loyalty
 * config and the per-operation-category rates that GetRates and UpsertRate maintain. Redeem
 * converts points to EGP inside one serializable transaction, writing a clinic money expense, a
 * patient money package and the ledger row together. Every rate, package and ledger row added here
 * is stamped by the inherited Set4C.
 */
using AutoMapper;
using Chronicle.ExceptionManagement;
using Chronicle.Services;
using ClinicModel.LoyaltySection;
using ClinicService.ClinicSection;
using ClinicService.ClinicUserSection;
using HealthyPlusCommonHelper;
using HealthyPlusCore.Enums;
using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Models;
using HealthyPlusCore.Models.ClinicSection.ClinicConfig;
using HealthyPlusModel;
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.LoyaltySection;
using HealthyPlusModel.OperationRecordSection;
using HealthyPlusModel.PatientSection.PatientPackageSection;
using HealthyPlusModel.StockTransactionSection.Sales;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ClinicService.LoyaltySection
{
    public class LoyaltyService : BaseService, ILoyaltyService
    {
        #region dependency injection
        /// <summary>
        /// Checks permissions for GetRates, UpsertRate and Redeem.
        /// </summary>
        private readonly IClinicUserService clinicUserService;
        /// <summary>
        /// Records the locker expense that backs each redemption.
        /// </summary>
        private readonly IClinicMoneyTransactionService clinicMoneyTransactionService;
        public LoyaltyService(
            HealthyPlusContext db,
            IMapper mapper,
            IErrorLoggingService errorLogger,
            IHttpContextAccessor httpContextAccessor,
            IExternalApiLoggingService externalLogService,
            IClinicUserService clinicUserService,
            IClinicMoneyTransactionService clinicMoneyTransactionService)
            : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
            this.clinicUserService = clinicUserService;
            this.clinicMoneyTransactionService = clinicMoneyTransactionService;
        }
        #endregion

        /// <summary>
        /// Requires the getPatients permission. Returns the clinic's rates ordered by category id,
        /// inactive ones included, read untracked and mapped to view models.
        /// </summary>
        public async Task<List<LoyaltyOperationCategoryRateViewModel>> GetRates(int clinicId, string clinicUserId)
        {
            // Read-only: لو عندك GetPatients مسموح نفس permission
            if (!await clinicUserService.CheckPermission(
                    clinicUserId,
                    clinicId,
                    PartTypeEnum.Patient,
                    PermissionTypeEnum.getPatients))
                throw new Exception("Access denied");

            var rates = await db.LoyaltyOperationCategoryRates.AsNoTracking()
                .Where(r => r.ClinicId == clinicId)
                .OrderBy(r => r.OperationCategoryId)
                .ToListAsync();

            return Mapper.Map<List<LoyaltyOperationCategoryRateViewModel>>(rates);
        }

        /// <summary>
        /// Requires UpdatePatient. An existing rate is matched by clinic and OperationCategoryId,
        /// not by the model's id, so this method keeps one rate per category. An update changes
        /// only PointsPerEGP, IsActive and the modified stamp.
        /// </summary>
        public async Task<bool> UpsertRate(LoyaltyOperationCategoryRateViewModel model, int clinicId, string clinicUserId)
        {
            if (!await clinicUserService.CheckPermission(
                    clinicUserId,
                    clinicId,
                    PartTypeEnum.Patient,
                    PermissionTypeEnum.UpdatePatient))
                throw new Exception("Access denied");

            // Zero is accepted. An active zero rate stops that category's operation receipts from
            // earning, because the award path returns on non-positive rates. An inactive rate
            // instead falls back to the default.
            if (model.PointsPerEGP < 0) throw new Exception("Invalid points rate");

            var existing = await db.LoyaltyOperationCategoryRates
                .FirstOrDefaultAsync(r => r.ClinicId == clinicId && r.OperationCategoryId == model.OperationCategoryId);

            if (existing == null)
            {
                var e = Mapper.Map<LoyaltyOperationCategoryRate>(model);
                // Set4C sets clinic, creator and the next Code before the row is added.
                e = await Set4C(e, clinicId, clinicUserId);
                await db.LoyaltyOperationCategoryRates.AddAsync(e);
            }
            else
            {
                existing.PointsPerEGP = model.PointsPerEGP;
                existing.IsActive = model.IsActive;
                existing.ModifiedId = clinicUserId;
                existing.ModifiedDate = DateTime.UtcNow;
            }

            await db.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// Two SUM queries over the patient's rows in this clinic. Casting to int? makes an empty
        /// ledger sum to null, which ?? turns into 0. Example: rows of +120 and −50 points give 120
        /// − 50 = 70.
        /// </summary>
        public async Task<int> GetPatientPointsBalance(int patientId, int clinicId, string clinicUserId)
        {
            var pointsIn = await db.PatientLoyaltyPointTransactions
                .Where(t => t.ClinicId == clinicId && t.PatientId == patientId)
                .SumAsync(t => (int?)t.PointsIn) ?? 0;

            var pointsOut = await db.PatientLoyaltyPointTransactions
                .Where(t => t.ClinicId == clinicId && t.PatientId == patientId)
                .SumAsync(t => (int?)t.PointsOut) ?? 0;

            return pointsIn - pointsOut;
        }

        /// <summary>
        /// Same two sums as GetPatientPointsBalance, returned with their difference as an anonymous
        /// object.
        /// </summary>
        public async Task<object> GetPatientPointsSummary(int patientId, int clinicId, string clinicUserId)
        {
            var earned = await db.PatientLoyaltyPointTransactions
                .Where(t => t.ClinicId == clinicId && t.PatientId == patientId)
                .SumAsync(t => (int?)t.PointsIn) ?? 0;

            var redeemed = await db.PatientLoyaltyPointTransactions
                .Where(t => t.ClinicId == clinicId && t.PatientId == patientId)
                .SumAsync(t => (int?)t.PointsOut) ?? 0;

            return new
            {
                PointsEarned = earned,
                PointsRedeemed = redeemed,
                Balance = earned - redeemed
            };
        }

        public async Task<object> GetPatientPointsTransactions(
    int patientId,
    int clinicId,
    string clinicUserId,
    int take = 50,
    int skip = 0)
        {
            // Clamps paging: a non-positive take becomes 50, anything over 200 becomes 200, and a
            // negative skip becomes 0.
            if (take <= 0) take = 50;
            if (take > 200) take = 200;
            if (skip < 0) skip = 0;

            // Newest first, with the id as tie-breaker so rows sharing a TransactionDate keep one
            // order across pages; the running-balance arithmetic relies on that order.
            var baseQuery = db.PatientLoyaltyPointTransactions
                .Where(t => t.ClinicId == clinicId && t.PatientId == patientId)
                .OrderByDescending(t => t.TransactionDate)
                .ThenByDescending(t => t.PatientLoyaltyPointTransactionId)
                .AsNoTracking();

            // Counts all of the patient's rows, before paging.
            var totalCount = await baseQuery.CountAsync();

            // IMPORTANT: SQL only projection (NO call to GetPatientPointsBalance)
            var rows = await baseQuery
                .Skip(skip)
                .Take(take)
                .Select(t => new
                {
                    PatientLoyaltyPointTransactionId = t.PatientLoyaltyPointTransactionId,
                    TransactionTypeId = t.TransactionTypeId,
                    PointsIn = t.PointsIn,
                    PointsOut = t.PointsOut,
                    TransactionDate = t.TransactionDate,
                    Notes = t.Notes,
                    OperationRecordReceiptId = t.OperationRecordReceiptId,
                    SalesBillReceiptId = t.SalesBillReceiptId
                })
                .ToListAsync();

            var totalBalance = await GetPatientPointsBalance(patientId, clinicId, clinicUserId);

            // Running balance per row starts from the total balance minus the net points of this page and of the newer skipped rows.
            // Note: running balance depends on ordering; this is ok if your ordering is stable.
            // We compute it client-side (after SQL), not inside EF SQL translation.
            var pageNet = rows.Sum(t => t.PointsIn - t.PointsOut);
            // Net points of the newer rows that the page skipped, summed in SQL over the first
            // skip rows of the same ordering.
            var skippedNet = skip > 0
                ? (await baseQuery.Take(skip).SumAsync(t => (int?)(t.PointsIn - t.PointsOut)) ?? 0)
                : 0;
            // Balance just before the oldest row on the page. Example: total 100, skipped rows net
            // +10, page rows net +30 gives 100 − 10 − 30 = 60. Page rows of +20 then +10 (oldest
            // first) then show 80 and 90, and 90 equals 100 minus the skipped +10.
            var startBalance = totalBalance - skippedNet - pageNet;

            // Replays the page oldest-first so the balance can accumulate forward.
            var ordered = rows
                .OrderBy(t => t.TransactionDate)
                .ThenBy(t => t.PatientLoyaltyPointTransactionId)
                .ToList();

            int bal = startBalance;
            var items = ordered
                .Select(t =>
                {
                    // The lambda changes the captured bal, and the first ToList runs it in
                    // ascending order before the rows are put back newest-first. Each
                    // RunningBalance is therefore the balance after that row.
                    bal += (t.PointsIn - t.PointsOut);
                    return new
                    {
                        t.PatientLoyaltyPointTransactionId,
                        t.TransactionTypeId,
                        t.PointsIn,
                        t.PointsOut,
                        t.TransactionDate,
                        t.Notes,
                        t.OperationRecordReceiptId,
                        t.SalesBillReceiptId,
                        RunningBalance = bal
                    };
                })
                .ToList()
                .OrderByDescending(t => t.TransactionDate)
                .ThenByDescending(t => t.PatientLoyaltyPointTransactionId)
                .ToList();

            return new
            {
                totalCount,
                items
            };
        }

        /// <summary>
        /// Validates in order: permission, loyalty enabled, redemption locker set, positive
        /// conversion rate, positive points, then branch and locker access. Only then does it open
        /// the transaction, so every guard failure throws before anything is written.
        /// </summary>
        public async Task<object> Redeem(RedeemLoyaltyViewModel model, int clinicId, string clinicUserId)
        {
            if (!await clinicUserService.CheckPermission(
                    clinicUserId,
                    clinicId,
                    PartTypeEnum.Patient,
                    PermissionTypeEnum.UpdatePatient))
                throw new Exception("Access denied");

            var config = await ClinicConfig<LoyaltyConfig>(clinicId, ClinicConfigTypeEnum.Loyalty);
            if (config == null || !config.EnableLoyalty)
                throw new Exception("Loyalty is not enabled for this clinic.");

            if (!config.RedemptionClinicLockerId.HasValue)
                throw new Exception("Redemption locker is not configured.");

            if (config.PointsPerEGPToRedeem <= 0)
                throw new Exception("Redemption conversion is not configured.");

            if (model.PointsToRedeem <= 0)
                throw new Exception("Invalid points");

            // لازم نعرف egp atomically, فـ نخليه داخل transaction (مفهوم حاليا)
            // هنعمل Check permission بره طبيعي
            await CheckClinicUserClinicBranch(model.ClinicBranchId, clinicUserId);
            // Throws CustomException when the user is not assigned to the configured redemption
            // locker.
            await CheckClinicUserClinicLocker(config.RedemptionClinicLockerId.Value, clinicUserId);

            // The balance read and all three writes share this serializable transaction, so the
            // read and the insert form one unit of work.
            using var tx = db.Database.BeginTransaction(System.Data.IsolationLevel.Serializable);
            try
            {
                // compute balance using loyalty ledger
                var balance = await GetPatientPointsBalance(model.PatientId, clinicId, clinicUserId);
                // Redeeming exactly the balance is allowed and leaves zero.
                if (model.PointsToRedeem > balance)
                    throw new Exception("Not enough points.");

                // egp = floor(points / pointsPerEGP)
                var egp = (float)Math.Floor(model.PointsToRedeem / config.PointsPerEGPToRedeem);
                // Example: 250 points at 100 points per EGP floors to 2 EGP, and all 250 points
                // are still written as PointsOut. 50 points at the same rate floors to 0 and
                // throws here.
                if (egp <= 0)
                    throw new Exception("Points are not enough to redeem.");

                // 1) create clinic money transaction Expense - Redemption
                var clinicTx = await clinicMoneyTransactionService.Insert(
                    In: 0,
                    Out: egp,
                    transactionDate: model.TransactionDate,
                    clinicLockerId: config.RedemptionClinicLockerId.Value,
                    clinicBranchId: model.ClinicBranchId,
                    clinicId: clinicId,
                    clinicUserId: clinicUserId,
                    type: ClinicMoneyTransactionTypeEnum.ExpenseLoyaltyRedemption
                );

                // 2) create patient money package for redemption
                var pack = new PatientMoneyPackage
                {
                    PatientId = model.PatientId,
                    ClinicBranchId = model.ClinicBranchId,
                    TransactionDate = model.TransactionDate,
                    Notes = string.IsNullOrWhiteSpace(model.Notes) ? "Loyalty redemption" : model.Notes,

                    // no cash paid
                    PayCash = 0,
                    PayVisa = 0,

                    // redemption settlement
                    PayRedemption = egp,
                    IsRedemption = true,
                    RedemptionPoints = model.PointsToRedeem,
                    RedemptionLockerId = config.RedemptionClinicLockerId.Value,
                    RedemptionClinicMoneyTransactionId = clinicTx.ClinicMoneyTransactionId
                };

                // Saved before the ledger row; the package carries the redemption amount, points,
                // locker and the id of the money transaction created just above.
                pack = await Set4C(pack, clinicId, clinicUserId);
                pack.CreatedByType = UserTypeEnum.ClinicUser;
                await db.PatientMoneyPackages.AddAsync(pack);
                await db.SaveChangesAsync();

                // 3) insert negative loyalty point ledger row
                var loyaltyTx = new PatientLoyaltyPointTransaction
                {
                    PatientId = model.PatientId,
                    ClinicBranchId = model.ClinicBranchId,
                    TransactionTypeId = LoyaltyPointTransactionTypeEnum.Redeem,
                    PointsIn = 0,
                    PointsOut = model.PointsToRedeem,
                    TransactionDate = model.TransactionDate,
                    Notes = $"Redeem {model.PointsToRedeem} -> {egp} EGP"
                };

                // The ledger row links to neither receipt, and its PointsOut lowers the balance
                // that later reads compute.
                loyaltyTx = await Set4C(loyaltyTx, clinicId, clinicUserId);
                await db.PatientLoyaltyPointTransactions.AddAsync(loyaltyTx);
                await db.SaveChangesAsync();

                // Commits the money transaction, package and ledger row together; none is kept
                // unless the commit is reached.
                await tx.CommitAsync();

                return new
                {
                    pointsRedeemed = model.PointsToRedeem,
                    egp,
                    patientMoneyPackageId = pack.PatientMoneyPackageId,
                    clinicMoneyTransactionId = clinicTx.ClinicMoneyTransactionId
                };
            }
            catch
            {
                // Any failure, including a guard exception inside the try, rolls back all three
                // writes before rethrowing to the caller.
                await tx.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Returns without error when the receipt, its operation record or loyalty is missing, so
        /// callers cannot tell an award from a skip.
        /// </summary>
        public async Task AwardForOperationRecordReceiptAsync(int operationRecordReceiptId, int clinicId, string clinicUserId)
        {
            var receipt = await db.OperationRecordReceipts
                .Include(r => r.OperationRecord)
                .ThenInclude(o => o.Operation)
                .FirstOrDefaultAsync(r => r.ClinicId == clinicId && r.OperationRecordReceiptId == operationRecordReceiptId);

            if (receipt == null || receipt.OperationRecord == null)
                return;

            var config = await ClinicConfig<LoyaltyConfig>(clinicId, ClinicConfigTypeEnum.Loyalty);
            if (config == null || !config.EnableLoyalty)
                return;

            // 1) Determine points-per-EGP:
            var pointsPerEgp = config.DefaultPointsPerEGP;

            // Override by category if exists
            var opCategoryId = receipt.OperationRecord.Operation?.OperationCategoryId;
            // Only an active rate for the operation's category overrides the clinic default; an
            // operation with no category uses the default.
            if (opCategoryId != null)
            {
                var categoryRate = await db.LoyaltyOperationCategoryRates.AsNoTracking()
                    .FirstOrDefaultAsync(r => r.ClinicId == clinicId && r.OperationCategoryId == opCategoryId.Value && r.IsActive);

                if (categoryRate != null)
                    pointsPerEgp = categoryRate.PointsPerEGP;
            }

            if (pointsPerEgp <= 0 || receipt.Paid <= 0)
                return;

            // Rounded half away from zero. Example: Paid 5 at 0.5 points per EGP gives 2.5, which
            // becomes 3 points; Paid 1 at 0.4 gives 0.4, which becomes 0 and returns without a
            // row.
            var earned = (int)Math.Round(receipt.Paid * pointsPerEgp, MidpointRounding.AwayFromZero);
            if (earned <= 0)
                return;

            // 2) Idempotency: don't award twice for same receipt
            var already = await db.PatientLoyaltyPointTransactions.AnyAsync(t =>
                t.ClinicId == clinicId &&
                t.OperationRecordReceiptId == operationRecordReceiptId &&
                t.TransactionTypeId == LoyaltyPointTransactionTypeEnum.EarnOperation);

            // The check runs after the points are computed, so a second call for the same receipt
            // adds nothing.
            if (already)
                return;

            // Dated with the receipt's creation time rather than now, so the transaction history
            // orders earnings by when the receipt was made.
            var tx = new PatientLoyaltyPointTransaction
            {
                ClinicBranchId = receipt.OperationRecord.ClinicBranchId,
                PatientId = receipt.OperationRecord.PatientId,
                TransactionTypeId = LoyaltyPointTransactionTypeEnum.EarnOperation,
                PointsIn = earned,
                PointsOut = 0,
                TransactionDate = receipt.CreatedDate,
                Notes = $"Earn from operation receipt #{receipt.Code}",
                OperationRecordReceiptId = receipt.OperationRecordReceiptId
            };

            tx = await Set4C(tx, clinicId, clinicUserId);
            await db.PatientLoyaltyPointTransactions.AddAsync(tx);
            await db.SaveChangesAsync();
        }

        /// <summary>
        /// Sales receipts use only the clinic default rate; there is no category override.
        /// </summary>
        public async Task AwardForSalesBillReceiptAsync(int salesBillReceiptId, int clinicId, string clinicUserId)
        {
            var receipt = await db.SalesBillReceipts
                .Include(r => r.SalesBill)
                .FirstOrDefaultAsync(r => r.ClinicId == clinicId && r.SalesBillReceiptId == salesBillReceiptId);

            if (receipt == null || receipt.SalesBill == null)
                return;

            var config = await ClinicConfig<LoyaltyConfig>(clinicId, ClinicConfigTypeEnum.Loyalty);
            if (config == null || !config.EnableLoyalty)
                return;

            // Default points-per-EGP only (no category for sales)
            if (config.DefaultPointsPerEGP <= 0 || receipt.Paid <= 0)
                return;

            // Uses the same half-away-from-zero rounding as operation receipts.
            var earned = (int)Math.Round(receipt.Paid * config.DefaultPointsPerEGP, MidpointRounding.AwayFromZero);
            if (earned <= 0)
                return;

            // Sales earnings share the EarnOperation type with operation receipts and are told
            // apart by SalesBillReceiptId.
            var already = await db.PatientLoyaltyPointTransactions.AnyAsync(t =>
                t.ClinicId == clinicId &&
                t.SalesBillReceiptId == salesBillReceiptId &&
                t.TransactionTypeId == LoyaltyPointTransactionTypeEnum.EarnOperation);

            if (already)
                return;

            var tx = new PatientLoyaltyPointTransaction
            {
                ClinicBranchId = receipt.SalesBill.ClinicBranchId,
                PatientId = receipt.SalesBill.PatientId,
                TransactionTypeId = LoyaltyPointTransactionTypeEnum.EarnOperation,
                PointsIn = earned,
                PointsOut = 0,
                TransactionDate = receipt.CreatedDate,
                Notes = $"Earn from sales bill receipt #{receipt.Code}",
                SalesBillReceiptId = receipt.SalesBillReceiptId
            };

            // Set4C sets clinic, creator and next Code; the row is saved here, outside any
            // transaction.
            tx = await Set4C(tx, clinicId, clinicUserId);
            await db.PatientLoyaltyPointTransactions.AddAsync(tx);
            await db.SaveChangesAsync();
        }
    }
}
