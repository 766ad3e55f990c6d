/*
 * Records a money transfer between two lockers of one branch as a pair of AccountTransfer rows.
 * The first row takes the amount Out of the source locker and the second puts it In to the
 * destination locker. The two rows point at each other through RelatedClinicMoneyTransactionId.
 * The work takes three saves because the code reads each row's id only after that row is saved.
 */
using AutoMapper;
using ClinicModel.ClinicSection;
using Chronicle.Services;
using HealthyPlusCore.Enums;
using HealthyPlusCore.Enums.Table;
using HealthyPlusModel;
using HealthyPlusModel.ClinicSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;


namespace ClinicService.ClinicSection.Helper;

public class MoneyTransactionHelper(
    HealthyPlusContext context,
    IExternalApiLoggingService externalLogService,
    IMapper mapper,
    IErrorLoggingService errorLogger,
    IHttpContextAccessor httpContextAccessor)
    : BaseService(context, externalLogService, mapper, errorLogger, httpContextAccessor),IMoneyTransactionHelper
{

    public async Task<(ClinicMoneyTransaction from, ClinicMoneyTransaction to)?> InsertInClinicMoneyTransaction(ClinicMoneyTransferViewModel model,int ClinicId,string ClinicUserId)
    {
        // First: insert the 'from' transaction without related id
        var from = new ClinicMoneyTransaction
        {
            ClinicBranchId = model.ClinicBranchId,
            Notes = model.Notes,
            TransactionDate = model.TransactionDate,
            ClinicLockerId = model.ClinicLockerFrom,
            TransactionTypeId = ClinicMoneyTransactionTypeEnum.AccountTransfer,
            Out = model.Amount,
        };

        // The returned object replaces the local, so CreatedByType is set afterwards on the
        // returned instance and overrides any value set before it.
        from = await Set4C(from, ClinicId, ClinicUserId);
        from.CreatedByType = UserTypeEnum.ClinicUser;

        await db.ClinicMoneyTransactions.AddAsync(from);
        // This save has to happen before 'to' is built, because 'to' reads
        // from.ClinicMoneyTransactionId.
        await db.SaveChangesAsync();

        // Second: insert the 'to' transaction WITH related id
        var to = new ClinicMoneyTransaction
        {
            ClinicBranchId = model.ClinicBranchId,
            Notes = model.Notes,
            TransactionDate = model.TransactionDate,
            ClinicLockerId = model.ClinicLockerTo,
            TransactionTypeId = ClinicMoneyTransactionTypeEnum.AccountTransfer,
            In = model.Amount,
            RelatedClinicMoneyTransactionId = from.ClinicMoneyTransactionId,
        };

        to = await Set4C(to, ClinicId, ClinicUserId);
        to.CreatedByType = UserTypeEnum.ClinicUser;

        await db.ClinicMoneyTransactions.AddAsync(to);
        await db.SaveChangesAsync();

        // Now update the 'from' transaction with related id
        from.RelatedClinicMoneyTransactionId = to.ClinicMoneyTransactionId;
        // 'from' is still tracked, so this save updates its existing row. For example, if the rows
        // get ids 10 and 11, then 10 links to 11 and 11 links to 10.
        await db.SaveChangesAsync();

        return (from, to);
    }
}
