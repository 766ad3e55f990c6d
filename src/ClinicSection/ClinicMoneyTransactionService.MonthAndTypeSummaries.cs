/*
 * Builds two paged summaries of clinic money transactions from one shared filtered query, one
 * grouped by year and month and one grouped by transaction type, each summing the In and Out
 * amounts per group. Both return the number of groups as Total plus the page picked by the model's
 * Skip and Take. On any exception they log it with the search model and return null.
 */
using ClinicModel.ClinicSection;
using ClinicService;
using ClosedXML.Excel;
using HealthyPlusCommonHelper;
using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Models;
using HealthyPlusModel.ClinicSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Linq.Expressions;

namespace ClinicService.ClinicSection
{
    public partial class ClinicMoneyTransactionService : BaseBusinessService<ClinicMoneyTransaction, ClinicMoneyTransactionViewModel>, IClinicMoneyTransactionService
    {
        public async Task<SearchResponseViewModel> GenerateSummeryAsync(ClinicMoneyTransactionSearchModel model, int clinicId, string clinicUserId)
        {
            try
            {
                // Grouping and sums run in the query, but sorting and paging run in memory after
                // AsEnumerable. Rows come newest year first, then newest month, so March 2024,
                // January 2024 and December 2023 come back in that order.
                var data = (await GenerateSummeryQurey(model, clinicId, clinicUserId))
                     .GroupBy(m => new { m.TransactionDate.Year, m.TransactionDate.Month })
                     .Select(group => new
                     {
                         group.Key.Year,
                         group.Key.Month,
                         In = group.Sum(transaction => transaction.In),
                         Out = group.Sum(transaction => transaction.Out)
                     })
                     .AsEnumerable()
                     .OrderByDescending(item => item.Year)
                     .ThenByDescending(item => item.Month)
                     .ToList();
                return new SearchResponseViewModel
                {
                    Total = data.Count(),
                    Data = data.Skip(model.Skip).Take(model.Take).ToList(),
                };
            }
            catch (Exception ex)
            {
                // Callers get null rather than the exception, so they must check for it.
                await LogError(ex, model);
                return null;
            }
        }

        public async Task<SearchResponseViewModel> GenerateTypeSummeryAsync(ClinicMoneyTransactionSearchModel model, int clinicId, string clinicUserId)
        {
            try
            {
                var data = (await GenerateSummeryQurey(model, clinicId, clinicUserId))
                     .GroupBy(m => new { m.TransactionTypeId })
                     .Select(group => new
                     {
                         group.Key.TransactionTypeId,
                         In = group.Sum(transaction => transaction.In),
                         Out = group.Sum(transaction => transaction.Out)
                     });
                var response = new SearchResponseViewModel();
                // The count and the page are two separate database queries over the same grouped
                // query. No ordering is applied before paging here.
                response.Total = await data.CountAsync();
                response.Data = await data.Skip(model.Skip).Take(model.Take)
                    .ToListAsync();
                return response;
            }
            catch (Exception ex)
            {
                await LogError(ex, model);
                return null;
            }
        }
    }
}
