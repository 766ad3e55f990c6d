/*
 * Builds a yearly money-in and money-out summary of a clinic's transactions, paged for a search
 * screen. The filtered query comes from GenerateSummeryQurey; grouping and sums run inside that
 * query, while sorting and paging run in memory. Any failure is logged with the search model and
 * returns null.
 */
using AutoMapper;
using ClinicModel.ClinicSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using HealthyPlusCore.Models;
using ClosedXML;
using ClosedXML.Excel;
using Chronicle.Services;
using HealthyPlusCommonHelper;
using HealthyPlusCore.Enums;
using HealthyPlusModel;
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.ClinicUserSection;
using Microsoft.Extensions.Configuration;
using System.Linq.Expressions;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Security.Cryptography;

namespace ClinicService.ClinicSection
{
    public partial class ClinicMoneyTransactionService : BaseBusinessService<ClinicMoneyTransaction, ClinicMoneyTransactionViewModel>, IClinicMoneyTransactionService
    {
        public async Task<SearchResponseViewModel?> GenerateSummerySearchQuery(ClinicMoneyTransactionSearchModel model, int clinicId, string clinicUserId)
        {
            try
            {
                var query = (await GenerateSummeryQurey(model, clinicId, clinicUserId));

                // Rows are grouped by calendar year only, so every month of a year folds into one
                // row. AsEnumerable moves the descending year sort into memory after the sums are
                // taken.
                var group = query.GroupBy(m => new { m.TransactionDate.Year })
                .Select(group => new { Year = group.Key.Year, In = group.Sum(transaction => transaction.In), Out = group.Sum(transaction => transaction.Out) })
                .AsEnumerable().OrderByDescending(item => item.Year).ToList();

                // Total counts years, not transactions. For example, rows for 2022, 2023 and 2024
                // give Total 3, and Skip 1, Take 1 returns only the 2023 row.
                var q = new SearchResponseViewModel
                {
                    Total = group.Count(),
                    Data = group.Skip(model.Skip).Take(model.Take).ToList()
                };
                return q;

            }
            catch (Exception ex)
            {
                await base.LogError(ex, model);
                return null;
            }
        }

    }
}
