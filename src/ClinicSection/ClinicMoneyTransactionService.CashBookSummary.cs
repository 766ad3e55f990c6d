/*
 * Computes cash-book totals for a clinic and serves deposit listings for its money transactions.
 * GetCalculateMoneyTransactionSummery builds two transaction queries through GenerateSummeryQurey,
 * one per transaction type. It adds an operation-record query that shares the branch and date
 * filters, then totals all of them in the database. The two deposit listings take a query from
 * generateSearchQuery and keep bank or petty-cash rows of deposit log types. On the first page
 * they return a few newest rows and a deposit total divided by ten; other pages go to DataTable
 * with the same bank and petty-cash selectors.
 */
using ClinicModel;
using System;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using ClinicModel.AccountViewModels;
using ClinicModel.ClinicSection;
using ClinicService.IBaseService;
using ClinicService.IClinicSection;
using HealthyPlusCommonHelper.BaseCommonHelper;
using HealthyPlusCommonHelper.Interfaces;
using HealthyPlusCore.Enums;
using HealthyPlusModel;
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.HealthyPlusAccountSection;
using HealthyPlusModel.OperationRecordSection;
using System.Linq.Expressions;
using HealthyPlusCore.Attributes;
using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Models;
using HealthyPlusModel.DescreteSection;
using Microsoft.EntityFrameworkCore;
using HealthyPlusCommonHelper.HelperModel;
using HealthyPlusCommonHelper.HelperModel.ValidationViewModels;


namespace ClinicService.ClinicSection
{
    public partial class ClinicMoneyTransactionService : BaseBusinessService<ClinicMoneyTransaction, ClinicMoneyTransactionViewModel>
    , IClinicMoneyTransactionService
    {
        public async Task<object?> GetCalculateMoneyTransactionSummery(ClinicMoneyTransactionSearchModel model,
            int clinicId, string? clinicUserId)
        {
            try
            {
                // The type is written into the shared search model because GenerateSummeryQurey
                // reads it from there. That method copies it into a local before building its
                // filter, so the later switch to Outcome leaves the income query unchanged. The
                // model stays set to Outcome after this method.
                model.TransactionTypeId = ClinicMoneyTransactionTypeEnum.Income;
                var inComeQuery = await GenerateSummeryQurey(model, clinicId, clinicUserId);

                model.TransactionTypeId = ClinicMoneyTransactionTypeEnum.Outcome;
                var outComeQuery = await GenerateSummeryQurey(model, clinicId, clinicUserId);

                // Operation records are filtered on OperationDate instead of RecordDate, and they
                // skip the bank, petty-cash, log-type and receiver filters. A null branch list
                // matches every branch; an empty one matches no records.
                var operationRecordsQuery = db.OperationRecords.Where(s =>
                    s.ClinicId == clinicId &&
                    (model.ClinicBranchList == null || model.ClinicBranchList.Contains(s.ClinicBranchId)) &&
                    (model.DateFrom == null || s.OperationDate >= model.DateFrom) &&
                    (model.DateTo == null || s.OperationDate <= model.DateTo));

                // The income total sums the In column and the outgoing total sums the Out column,
                // each over their own transaction type.
                var totalInComeMoney = await inComeQuery.SumAsync(s => s.In);
                var totalOutComeMoney = await outComeQuery.SumAsync(s => s.Out);
                // FinalTotal of every matching operation, reported as the reserved amount.
                var totalOperationReserved = await operationRecordsQuery.SumAsync(a => a.FinalTotal);

                // Consumable prices are summed per record inside the query, and the per-record
                // totals are added up in memory below. For example, records whose consumables cost
                // 20+30 and 15 give rows of 50 and 15, so the total is 65.
                var operationConsumablesQuery = await operationRecordsQuery
                    .Include(s => s.OperationRecordConsumable)
                    .Select(o => new
                    {
                        TotalPrice = o.OperationRecordConsumable.Sum(oc => oc.Price),
                    }).ToListAsync();

                var totalConsumedMoney = operationConsumablesQuery.Sum(s => s.TotalPrice);
                // Callers receive this anonymous result only as object, so they depend on these
                // four property names.
                return new
                {
                    TotalInComeMoney = totalInComeMoney,
                    TotalOutComeMoney = totalOutComeMoney,
                    TotalOperationReserved = totalOperationReserved,
                    TotalConsumedMoney = totalConsumedMoney
                };
            }
            catch (Exception e)
            {
                // A failure in any of the queries is logged with the search model, and the caller
                // gets null instead of an exception.
                await LogError(e, (model));
                return null;
            }
        }

        public async Task<SearchResponseViewModel?> DataTableMoneyTransaction(ClinicMoneyTransactionSearchModel model, int clinicId, string? clinicUserId)
        {
            // Passes the bank-table key, then the bank name and petty-cash title twice each, as
            // selectors for DataTable.
            return await DataTable(model, clinicId, clinicUserId, s =>
            s.BankTableId,
            s => s.ClinicBankTable!.BankName,
            s => s.PettyCashAccountTitle!.Title,
            s => s.ClinicBankTable!.BankName,
            s => s.PettyCashAccountTitle!.Title);
        }

        public async Task<SearchResponseViewModel?> DataTableMoneyTransactionInClinicManagerSettings(ClinicMoneyTransactionSearchModel model,
            int clinicId, string? clinicUserId)
        {
            /// for showing  deposited money
            var userDepositangTransactionResponse = await generateSearchQuery(model, clinicId, 1, clinicUserId);
            var userDepositTransactionList = userDepositangTransactionResponse.Item1;
            var totalCountWithDeposit = 0;
            // Keeps only rows tied to a bank or a petty-cash account, and then only deposit or
            // token log types.
            userDepositTransactionList = userDepositTransactionList.Where(s => s.BankId != null || s.PettyCashAccountTitleId != null);
            userDepositTransactionList = userDepositTransactionList.Where(s => (s.ClinicTransactionsLogTypeId == ClinicTransactionsLogTypeEnum.AddDepositMoney || s.ClinicTransactionsLogTypeId == ClinicTransactionsLogTypeEnum.AddToken));

            // Each row's net deposit is Out minus In, with a missing side counted as zero. For
            // example, Out 5000 and In null give 5000, which the response reports as 500.
            var totalDepositedAmount = userDepositTransactionList.Sum(d => (d.Out ?? 0) - (d.In ?? 0));
            // Only the first page gets this short preview; later pages go through the general
            // DataTable listing.
            if (model.PageNumber == 1)
            {
                // Projects display fields, then keeps the three newest rows by RecordDate.
                // TransactionTypeName falls back to the log type's name when the transaction type
                // has none, and BankName falls back to the petty-cash title. IsTodayReceiver
                // compares calendar dates only. Amounts are shown divided by ten, and a null Out
                // or In stays null.
                var result =
                    userDepositTransactionList.Select(d => new
                    {
                        Id = d.Id,
                        BankId = d.BankId,
                        TransactionTypeId = d.TransactionTypeId,
                        TransactionTypeName = d.TransactionTypeId!.GetDisplayName()??d.ClinicTransactionsLogTypeId!.GetDisplayName(),
                        BankName = d.BankId.HasValue ? d.ClinicBankTable.BankName : d.PettyCashAccountTitle.Title,
                        Receiver = d.EmployeeAccount.Name,
                        IsTodayReceiver = DateOnly.FromDateTime(d.RecordDate) == DateOnly.FromDateTime(DateTime.Today),
                        ReceiverId = d.EmployeeAccountId,
                        Out = d.Out / 10,
                        In = d.In / 10,
                        Remained = (d.Remained ?? 0) / 10,
                        RecordDate = d.RecordDate,
                    }).OrderByDescending(d => d.RecordDate).Take(3);

                return new SearchResponseViewModel()
                {
                    Data = result,
                    RecordsTotal = totalCountWithDeposit,
                    RecordsFiltered = totalCountWithDeposit,
                    Extra = new
                    {
                        totalDepositedAmount = totalDepositedAmount / 10,
                    }
                };
            }
            else
            {
                return await DataTable(model, clinicId, clinicUserId,
                    s => s.BankTableId,
                    s => s.ClinicBankTable!.BankName,
                    s => s.PettyCashAccountTitle!.Title,
                    s => s.ClinicBankTable!.BankName,
                    s => s.PettyCashAccountTitle!.Title);
            }
        }

        /// <summary>
        /// Works like the manager-settings listing but keeps only AddDepositMoney rows. It reports
        /// the filtered row count as the record totals and shows Constants.PrevMoneyCount rows in
        /// the preview.
        /// </summary>
        public async Task<SearchResponseViewModel?> ClinicBankUserDataTable(
            ClinicMoneyTransactionSearchModel model,
            int clinicId,
            string ClinicUserId)
        {
            /// for showing  deposited money
            var userDepositangTransactionResponse = await generateSearchQuery(model, clinicId, 1, ClinicUserId);
            var userDepositTransactionQuery = userDepositangTransactionResponse.Item1;

            var userDepositTransactionList = userDepositTransactionQuery.Where(s => s.BankId != null || s.PettyCashAccountTitleId != null);


            userDepositTransactionList = userDepositTransactionList.Where(s => s.ClinicTransactionsLogTypeId == ClinicTransactionsLogTypeEnum.AddDepositMoney);
            // Sums Out alone, so rows with a null Out add nothing; the response divides the result
            // by ten.
            var totalDepositedAmount = userDepositTransactionList.Sum(d => d.Out);
            // Counts every matching deposit, not just the preview rows, so paging reports the full
            // size.
            var totalDepositedAmountCount = userDepositTransactionList.Count();

            if (model.PageNumber == ClinicMoneyTransactionSearchModel.FirstPage)
            {
                // Rows are sorted newest first before Take, so the most recent PrevMoneyCount
                // deposits are picked.
                var result =
                    userDepositTransactionList.OrderByDescending(d => d.RecordDate).Take(Constants.PrevMoneyCount)
                        .Select(d => new
                        {
                            Id = d.Id,
                            BankId = d.BankId,
                            TransactionTypeId = d.TransactionTypeId,
                            TransactionTypeName = d.TransactionTypeId!.GetDisplayName()??d.ClinicTransactionsLogTypeId!.GetDisplayName(),
                            BankName = d.BankId.HasValue ? d.ClinicBankTable.BankName+d.ClinicBankTable.AccountOwnerName : d.PettyCashAccountTitle.Title,
                            Receiver = d.EmployeeAccount.Name,
                            IsTodayReceiver = DateOnly.FromDateTime(d.RecordDate) == DateOnly.FromDateTime(DateTime.Today),
                            ReceiverId = d.EmployeeAccountId,
                            Out = d.Out/10,
                            In = d.In/10,
                            Remained = (d.Remained ?? 0)/10,
                            RecordDate = d.RecordDate
                        }).OrderByDescending(d => d.RecordDate);

                // ToList runs the preview query here, before the response leaves the method.
                return new SearchResponseViewModel()
                {
                    Data = result.ToList(),
                    RecordsTotal = totalDepositedAmountCount,
                    RecordsFiltered = totalDepositedAmountCount,
                    Extra = new
                    {
                        totalDepositedAmount = totalDepositedAmount/10,
                    }
                };

            }
           // Any page other than FirstPage falls through to the general listing, with the same
           // selectors as DataTableMoneyTransaction.
           return await DataTable(model, clinicId, ClinicUserId,
                s => s.BankTableId,
                s => s.ClinicBankTable!.BankName,
                s => s.PettyCashAccountTitle!.Title,
                s => s.ClinicBankTable!.BankName,
                s => s.PettyCashAccountTitle!.Title);
        }

        #region Helper methods

        /// <summary>
        /// Builds the transaction query for the type currently stored in model.TransactionTypeId
        /// but does not run it. Each optional filter is skipped when its model field is null or
        /// default, so an empty search model matches every transaction of that type in the clinic.
        /// DateFrom and DateTo bound RecordDate inclusively, and a null ClinicBranchList leaves
        /// branches unrestricted.
        /// </summary>
        private async Task<IQueryable<ClinicMoneyTransaction>> GenerateSummeryQurey(ClinicMoneyTransactionSearchModel model, int clinicId, string? clinicUserId)
        {
            // Copied to a local so the expression captures this value, not the model property that
            // the caller overwrites between calls.
            var transactionTypeId = model.TransactionTypeId;
            var query = db.ClinicMoneyTransactions.Where(s =>
            s.ClinicMoneyTransactionTypeId == transactionTypeId &&
            s.ClinicId == clinicId &&
                    (model.PettyCashAccountTitleId == default || s.PettyCashAccountTitleId == model.PettyCashAccountTitleId) &&
                    (model.ClinicTransactionsLogTypeId == default || s.ClinicTransactionsLogTypeId == model.ClinicTransactionsLogTypeId) &&
                    (transactionTypeId == default || s.ClinicMoneyTransactionTypeId == transactionTypeId) &&
                    (!model.ClinicBankTableId.HasValue || (s.ClinicBankId.HasValue && s.ClinicBankId == model.ClinicBankTableId)) &&
                    (!model.PettyCashAccountTitleId.HasValue || (s.PettyCashAccountTitleId.HasValue && s.PettyCashAccountTitleId == model.PettyCashAccountTitleId)) &&
                    (model.ClinicBranchId == default || s.ClinicBranchTable.Id == model.ClinicBranchId) &&
                    (model.ClinicReceiverId == default || s.EmployeeAccountId == model.ClinicReceiverId) &&
                (model.ClinicBranchList == null || model.ClinicBranchList.Contains(s.ClinicBranchId)) &&
                    (model.DateFrom == null || s.RecordDate >= model.DateFrom) &&
                    (model.DateTo == null || s.RecordDate <= model.DateTo));

            // The query is returned unexecuted; the caller's SumAsync runs it.
            return query;
        }
        #endregion
    }
}
