/*
 * Records, edits and deletes money transfers between clinic lockers, each stored as two linked
 * ClinicMoneyTransaction rows: an outgoing row and an incoming row, pointing at each other through
 * RelatedClinicMoneyTransactionId. Insert checks its input and hands row creation to the injected
 * money transaction helper. Edit rewrites amount, notes and date on both rows, and Delete unlinks
 * and removes both. Each method works inside a database transaction, rolls back on an exception,
 * logs it through the base service and returns null on failure or true on success.
 */
using AutoMapper;
using ClinicService.ClinicSection.Helper;
using ClinicModel.ClinicSection;
using Microsoft.EntityFrameworkCore;
using HealthyPlusModel;
using HealthyPlusModel.ClinicSection;
using Microsoft.AspNetCore.Http;
using Chronicle.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using HealthyPlusCommonHelper;
using HealthyPlusCore.Enums;
using HealthyPlusCore.Enums.Table;

namespace ClinicService.ClinicSection
{
    public class ClinicMoneyTransferService : BaseService, IClinicMoneyTransferService
    {
        private readonly IMoneyTransactionHelper _moneyTransactionHelper;
        public ClinicMoneyTransferService(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IMapper mapper
            , IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor, IMoneyTransactionHelper MoneyTransactionHelper) :
            base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
            _moneyTransactionHelper = MoneyTransactionHelper;
        }

        /// <summary>
        /// Finds the requested row within the clinic, then its partner through the link; the
        /// partner lookup is not filtered by ClinicId. Both rows must be linked AccountTransfer
        /// rows, otherwise the thrown exception makes the method return null.
        /// </summary>
        public async Task<bool?> Delete(int clinicMoneyTransactionId, int ClinicId, string ClinicUserId)
        {
            using var transaction = db.Database.BeginTransaction();
            try
            {
                var record = await db.ClinicMoneyTransactions
                               .FirstOrDefaultAsync(s => s.ClinicMoneyTransactionId == clinicMoneyTransactionId && s.ClinicId == ClinicId
                               && s.RelatedClinicMoneyTransactionId != null && s.TransactionTypeId == ClinicMoneyTransactionTypeEnum.AccountTransfer)
                               ?? throw new Exception($"Clinic Money Transaction With {clinicMoneyTransactionId}");


                var related = await db.ClinicMoneyTransactions
                               .FirstOrDefaultAsync(s => s.ClinicMoneyTransactionId == record.RelatedClinicMoneyTransactionId
                               && s.RelatedClinicMoneyTransactionId != null && s.TransactionTypeId == ClinicMoneyTransactionTypeEnum.AccountTransfer)
                               ?? throw new Exception($"Clinic Money Transaction Related With {clinicMoneyTransactionId}");

                // The links are cleared and saved first so that neither row still references the
                // other when the two deletes run.
                record.RelatedClinicMoneyTransactionId = null;
                related.RelatedClinicMoneyTransactionId = null;

                await db.SaveChangesAsync();
                db.ClinicMoneyTransactions.Remove(record);
                db.ClinicMoneyTransactions.Remove(related);

                await db.SaveChangesAsync();
                await transaction.CommitAsync();
                return true;
            }
            catch (Exception ex)
            {
                // Rolling back also undoes the earlier link-clearing save, so a failure leaves
                // both rows linked as before.
                await transaction.RollbackAsync();
                await base.LogError(ex, clinicMoneyTransactionId);
                return null;
            }
        }
        public async Task<bool?> Edit(ClinicMoneyTransferViewModel model, int ClinicId, string ClinicUserId)
        {
            using var transaction = db.Database.BeginTransaction();

            try
            {
                // A transfer whose from or to row appears in a branch operation balance cannot be
                // edited.
                if (await db.ClinicBranchOperationBalances.AnyAsync(x => x.FromClinicMoneyTransactionId == model.ClinicMoneyTransactionFromId
                 || x.ToClinicMoneyTransactionId == model.ClinicMoneyTransactionToId))
                {
                    throw new Exception("can't Edit transaction between different branches");
                }

                // The from row must belong to this clinic, have Out greater than zero, sit in the
                // stated from locker and still be linked; any mismatch throws.
                var op = await db.ClinicMoneyTransactions
                            .FirstOrDefaultAsync(s => s.ClinicMoneyTransactionId == model.ClinicMoneyTransactionFromId && s.ClinicId == ClinicId
                            && s.Out > 0 && s.ClinicLockerId == model.ClinicLockerFrom && s.RelatedClinicMoneyTransactionId != null);
                if (op is null)
                {
                    throw new Exception("From Clinic Money Transaction is not found");
                }
                // Both rows take the same Amount, so after an edit to 500 the from row's Out and
                // the to row's In are both 500.
                op.Out = model.Amount;
                op.Notes = model.Notes;
                op.TransactionDate = model.TransactionDate;
                op.Set2M(ClinicUserId).ModifiedByType = UserTypeEnum.ClinicUser;

                // The to row is matched the same way but needs In greater than zero and the to
                // locker.
                var to = await db.ClinicMoneyTransactions
                            .FirstOrDefaultAsync(s => s.ClinicMoneyTransactionId == model.ClinicMoneyTransactionToId && s.ClinicId == ClinicId
                            && s.In > 0 && s.ClinicLockerId == model.ClinicLockerTo && s.RelatedClinicMoneyTransactionId != null);
                if (to is null)
                {
                    throw new Exception("To Clinic Money Transaction is not found");
                }

                to.In = model.Amount;
                to.Notes = model.Notes;
                to.TransactionDate = model.TransactionDate;
                to.Set2M(ClinicUserId).ModifiedByType = UserTypeEnum.ClinicUser;
                // One save writes both rows, and the commit follows only after it succeeds.
                await db.SaveChangesAsync();

                await transaction.CommitAsync();
                return true;
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                await base.LogError(ex, model);
                return null;
            }
        }

        public async Task<bool?> Insert(ClinicMoneyTransferViewModel model, int ClinicId, string ClinicUserId)
        {
            // A transfer to the same locker, or an amount of zero or less (for example 0), returns
            // null before any transaction opens and without logging.
            if (model.ClinicLockerFrom == model.ClinicLockerTo || model.Amount <= 0)
            { return null; }
            using var transaction = db.Database.BeginTransaction();
            try
            {
                var result = await _moneyTransactionHelper.InsertInClinicMoneyTransaction(model, ClinicId, ClinicUserId);
                // A null from the helper means the insert failed, so the rollback discards
                // whatever the helper wrote inside this transaction.
                if (result is null)
                {
                    await transaction.RollbackAsync();
                    return null;
                }
                await transaction.CommitAsync();
                return true;


            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                await base.LogError(ex, model);
                return null;
            }
        }


    }
}
