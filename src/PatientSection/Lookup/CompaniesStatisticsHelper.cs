/*
 * Builds per-company money summaries for one clinic. Companies and their money transactions are
 * loaded separately, each narrowed by the optional company id, then joined in memory so every
 * company gets summed In, Out and Balance values. A request with a company id gets that company's
 * summary row back directly. Otherwise rows are filtered by the summary type, sorted and paged
 * into a SearchResponseViewModel.
 */
using ClinicModel.PatientSection.Lookup;
using Chronicle.Services;
using HealthyPlusCore.Models;
using HealthyPlusModel;
using HealthyPlusModel.PatientSection.Lookup;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;

namespace ClinicService.PatientSection.Lookup
{
    public class CompaniesStatisticsHelper : BaseService, ICompaniesStatisticsHelper
    {
        public CompaniesStatisticsHelper(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IMapper mapper, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor) : base(db, externalLogService, mapper, errorLogger, httpContextAccessor) { }
        /// <summary>
        /// The return type is object because the single-company path yields an anonymous row, while
        /// the list path yields a SearchResponseViewModel.
        /// </summary>
        public async Task<object> AllCompaniesStatistics(CompanySummarySearchModel model, int clinicId)
        {
            //Companies
            var companyQuery = db.Companies
                .Where(c => c.ClinicId == clinicId);
            if (model.CompanyId.HasValue)
                companyQuery = companyQuery.Where(c => c.CompanyId == model.CompanyId.Value);
            var companyList = await companyQuery
                .Select(c => new { c.CompanyId, c.Name, c.Code, c.ClinicId })
                .ToListAsync();

            // Returning here skips the transaction query. Even with a company id, no match gives
            // an empty response rather than null.
            if (companyList.Count == 0)
                return new SearchResponseViewModel { Total = 0, Data = Array.Empty<object>() };

            //Transactions
            var txnQuery = db.CompanyMoneyTransactions
                .Where(t => t.ClinicId == clinicId);
            if (model.CompanyId.HasValue)
                txnQuery = txnQuery.Where(t => t.CompanyId == model.CompanyId.Value);
            var txnData = await txnQuery
                .Select(t => new { t.CompanyId, t.In, t.Out })
                .ToListAsync();

            // GroupJoin keeps companies that have no transactions, so their sums are 0. For
            // example, In totals of 500 and Out totals of 200 give a Balance of 300.
            var allData = companyList
                .GroupJoin(txnData,
                    company => company.CompanyId,
                    transaction => transaction.CompanyId,
                    (company, txns) => new
                    {
                        company.CompanyId,
                        company.Name,
                        company.Code,
                        company.ClinicId,
                        In = txns.Sum(t => t.In),
                        Out = txns.Sum(t => t.Out),
                        Balance = txns.Sum(t => t.In) - txns.Sum(t => t.Out)
                    })
                .ToList();

            //Single company results
            if (model.CompanyId != null)
                return allData.FirstOrDefault();

            //Apply filter
            var data = allData.Where(s =>
                (model.Type == CompanySummaryTypeEnum.AllXByZero) ||
                (model.Type == CompanySummaryTypeEnum.Credit && s.Balance > 0) ||
                (model.Type == CompanySummaryTypeEnum.Debit && s.Balance < 0)
            ).ToList();

            // Rows with a Balance of 0 pass the filter above only for AllXByZero. Total counts the
            // filtered rows before Skip and Take, so it is the full match count, not the page
            // size.
            var results = data
                .OrderByDescending(s => s.Balance)
                .Skip(model.Skip)
                .Take(model.Take)
                .ToList();

            return new SearchResponseViewModel
            {
                Total = data.Count,
                Data = results,
            };
        }
    }
}
