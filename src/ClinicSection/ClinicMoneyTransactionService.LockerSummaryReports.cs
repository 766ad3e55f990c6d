/*
 * Builds three summary reports of clinic money transactions on top of the query from
 * GenerateSummeryQurey: daily totals, net balances per locker, and daily totals for transactions
 * with no locker. Each report sums In and Out per group and wraps the result in a
 * SearchResponseViewModel. On any exception, each logs the error with the search model and returns
 * null instead of throwing.
 */
using ClinicService.ClinicSection;
using ClinicModel.ClinicSection;
using HealthyPlusModel.ClinicSection;
using HealthyPlusCore.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace ClinicService.ClinicSection
{
    public partial class ClinicMoneyTransactionService : BaseBusinessService<ClinicMoneyTransaction, ClinicMoneyTransactionViewModel>, IClinicMoneyTransactionService
    {
        public async Task<SearchResponseViewModel> GenerateSummeryReport(ClinicMoneyTransactionSearchModel model, int clinicId, string clinicUserId)
        {
            try
            {
                // Groups by calendar day and sums In and Out. The date sort is then done in memory
                // after AsEnumerable, so days come newest first.
                var query = (await GenerateSummeryQurey(model, clinicId, clinicUserId)).GroupBy(m => new { m.TransactionDate.Day, m.TransactionDate.Year, m.TransactionDate.Month }).Select(group => new
                {
                    Day = group.Key.Day,
                    Year = group.Key.Year,
                    Month = group.Key.Month,
                    In = group.Sum(transaction => transaction.In),
                    Out = group.Sum(transaction => transaction.Out)
                }).AsEnumerable().OrderByDescending(item => item.Year).ThenByDescending(item => item.Month).ThenByDescending(item => item.Day).ToList();
                // Total counts days, not transactions: five transactions spread over two dates
                // give Total 2. Skip and Take then page that day list in memory.
                return new SearchResponseViewModel()
                {
                    Total = query.Count(),
                    Data = query.Skip(model.Skip).Take(model.Take).ToList(),
                };
            }
            catch (Exception ex)
            {
                await LogError(ex, model);
                // Callers get null rather than an exception, so they must check for it.
                return null;
            }
        }


        public async Task<SearchResponseViewModel> GenerateSummeryWithLockerReport(ClinicMoneyTransactionSearchModel model, int clinicId, string clinicUserId)
        {
            try
            {
                // Groups by locker id and name, then keeps only lockers whose net In minus Out is
                // not zero. A locker with In 500 and Out 500 is dropped.
                var query = (await GenerateSummeryQurey(model, clinicId, clinicUserId)).Include(s=>s.ClinicLocker).GroupBy(m => new
                {
                    ClinicLockerId = m.ClinicLockerId,
                    ClinicLocker = m.ClinicLocker.Name,
                }).Select(group => new
                {
                    ClinicLockerId = group.Key.ClinicLockerId,
                    In = group.Sum(t => t.In),
                    Out = group.Sum(t => t.Out),
                    ClinicLocker = group.Key.ClinicLocker
                }).Where(g => g.In - g.Out != 0);

                // The count and the list run as two separate database queries. This report has no
                // paging or ordering, so every remaining locker is returned.
                return new SearchResponseViewModel()
                {
                    Total = await query.CountAsync(),
                    Data = await query.ToListAsync(),
                };
            }
            catch (Exception ex)
            {
                await LogError(ex, model);
                return null;
            }
        }

        public async Task<SearchResponseViewModel> GenerateSummeryWithOutLockerReport(ClinicMoneyTransactionSearchModel model, int clinicId, string clinicUserId)
        {
            try
            {
                // Only transactions with a null ClinicLockerId are kept, then grouped and sorted
                // by day as in GenerateSummeryReport.
                var query = (await GenerateSummeryQurey(model, clinicId, clinicUserId)).Where(s => s.ClinicLockerId == null).GroupBy(m => new
                {
                    day = m.TransactionDate.Day,
                    year = m.TransactionDate.Year,
                    month = m.TransactionDate.Month,
                }).Select(group => new
                {
                    day = group.Key.day,
                    year = group.Key.year,
                    month = group.Key.month,
                    In = group.Sum(transaction => transaction.In),
                    Out = group.Sum(transaction => transaction.Out)
                }).AsEnumerable().OrderByDescending(item => item.year).ThenByDescending(item => item.month).ThenByDescending(item => item.day);
                // The sorted sequence is not materialised first, so Count and the paged ToList
                // each enumerate it and run the grouped query twice.
                return new SearchResponseViewModel()
                {
                    Total = query.Count(),
                    Data = query.Skip(model.Skip).Take(model.Take).ToList(),
                };
            }
            catch (Exception ex)
            {
                await LogError(ex, model);
                return null;
            }
        }
    }
}
