/*
 * Builds a clinic profit-and-loss statement from money transactions, expenses and consumable
 * prices, limited to a date range and to the caller's branches and lockers. Each public entry
 * point first runs Prequery, which fills in or checks the branch and locker lists, stretches dates
 * to whole days and loads the saved expense-category choice. Report then builds a primary summary,
 * optionally a comparison summary with variances, and optionally a trend made of one summary per
 * day, month or year. Detail returns paged source rows behind a single line item, and ExportExcel
 * writes Report's result to an xlsx workbook. Report, Detail and ExportExcel log any exception and
 * return null.
 */
using AutoMapper;
using Chronicle.Services;
using ClinicModel.ClinicSection;
using ClosedXML.Excel;
using HealthyPlusCommonHelper.HealthyPlusFile.Services;
using HealthyPlusCore.Enums;
using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Helpers;
using HealthyPlusCore.Models;
using HealthyPlusCore.Models.ClinicSection.ClinicConfig;
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.ExpenseSection;
using HealthyPlusModel.OperationRecordSection;
using HealthyPlusModel.StockTransactionSection.Sales;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ClinicService.ClinicSection
{
    /// <summary>
    /// Relies on base members for the db context, error logging, clinic config reading and the
    /// branch and locker helpers that Prequery calls.
    /// </summary>
    public class ProfitLossReportService : BaseService, IProfitLossReportService
    {
        /// <summary>
        /// Used only to get the target path for the Excel export.
        /// </summary>
        private readonly IFileHelper _fileHelper;
        /// <summary>
        /// Used to expand selected expense categories with their child categories before expenses
        /// are filtered.
        /// </summary>
        private readonly ExpenseSection.IExpenseCategoryService _expenseCategoryService;

        public ProfitLossReportService(HealthyPlusModel.HealthyPlusContext db, IExternalApiLoggingService externalLogService, IMapper mapper, IErrorLoggingService errorLogger,
            IHttpContextAccessor httpContextAccessor, IFileHelper fileHelper,
            ExpenseSection.IExpenseCategoryService expenseCategoryService) : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
            _fileHelper = fileHelper;
            _expenseCategoryService = expenseCategoryService;
        }

        /// <summary>
        /// Returns null when the normalized dates are missing or when any step throws. Otherwise
        /// Primary is always set, and Comparison, Variances and Trend are set only when their
        /// options ask for them and can be resolved.
        /// </summary>
        public async Task<ProfitLossReportResponseModel?> Report(ProfitLossReportSearchModel model, int clinicId, string clinicUserId)
        {
            try
            {
                // Prequery changes the model in place and returns it. Every later step depends on
                // its filled branch and locker lists and its whole-day dates.
                model = await Prequery(model, clinicUserId, clinicId);
                if (!model.DateFrom.HasValue || !model.DateTo.HasValue)
                { return null; }

                // The save runs before any summary is built. If the request sent no category list,
                // Prequery has already loaded the saved one, so the same list is written back. A
                // missing clinic config row throws here, and the whole report returns null.
                if (model.SaveExpenseCategoryList)
                {
                    await SaveExpenseCategorySettings(model.ExpenseCategoryList ?? new List<int>(), clinicId);
                }

                // This holds the list as chosen, before child categories are added. BuildSummary
                // expands it separately for each summary.
                var response = new ProfitLossReportResponseModel
                {
                    SelectedExpenseCategoryIds = model.ExpenseCategoryList ?? new List<int>()
                };
                var primaryFrom = model.DateFrom.Value;
                var primaryTo = model.DateTo.Value;
                // The primary period is labelled with the model's own normalized dates.
                response.Primary = await BuildSummary(clinicId, model, primaryFrom, primaryTo, model.DateFrom, model.DateTo);

                if (model.ComparisonType != ProfitLossComparisonTypeEnum.None)
                {
                    // A CustomRange without both compare dates resolves to nulls, so no comparison
                    // or variances are produced, and the primary report still comes back.
                    var (comparisonFrom, comparisonTo) = ResolveComparisonDates(model);
                    if (comparisonFrom.HasValue && comparisonTo.HasValue)
                    {
                        response.Comparison = await BuildSummary(clinicId, model, comparisonFrom.Value, comparisonTo.Value, comparisonFrom, comparisonTo);
                        response.Variances = BuildVariances(response.Primary, response.Comparison);
                    }
                }

                if (model.GroupBy != ProfitLossGroupByEnum.None)
                {
                    // The trend runs a full summary for every day, month or year in the range, so
                    // a long range grouped by day costs many rounds of queries.
                    response.Trend = await BuildTrend(model, clinicId);
                }

                return response;
            }
            catch (Exception e)
            {
                await base.LogError(e, model);
                return null;
            }
        }

        /// <summary>
        /// Returns one page of the rows behind a single summary line, together with the total row
        /// count. It returns null when dates or LineItem are missing, when the line item has no
        /// detail query, or on error.
        /// </summary>
        public async Task<SearchResponseViewModel?> Detail(ProfitLossReportSearchModel model, int clinicId, string clinicUserId)
        {
            try
            {
                model = await Prequery(model, clinicUserId, clinicId);
                if (!model.DateFrom.HasValue || !model.DateTo.HasValue || !model.LineItem.HasValue)
                { return null; }

                // Child categories are added here, once, so the EXPENSES branch of
                // BuildDetailQuery matches sub-category expenses the same way the summary does.
                model.ExpenseCategoryList = await ResolveExpenseCategoryIds(model, clinicId);
                var query = BuildDetailQuery(model, clinicId);
                if (query == null) { return null; }

                // The count runs on the full filtered query before paging. Skip and Take then
                // apply to the query already ordered by date, newest first, so pages stay in a
                // stable order.
                var total = await query.CountAsync();
                var data = await query.Skip(model.Skip).Take(model.Take).ToListAsync();
                return new SearchResponseViewModel { Total = total, Data = data };
            }
            catch (Exception e)
            {
                await base.LogError(e, model);
                return null;
            }
        }

        /// <summary>
        /// Reuses Report unchanged, so an export can also save the category settings when
        /// SaveExpenseCategoryList is set. A null report gives a null path and no file.
        /// </summary>
        public async Task<string?> ExportExcel(ProfitLossReportSearchModel model, int clinicId, string clinicUserId, string lang)
        {
            try
            {
                var report = await Report(model, clinicId, clinicUserId);
                if (report == null) { return null; }

                // The helper only supplies the path. The workbook is written there by
                // ExportReportToExcel.
                var filePath = _fileHelper.GetReportPath(clinicId, clinicUserId, "ProfitLossReport", "xlsx");
                ExportReportToExcel(report, filePath, lang, model);
                return filePath;
            }
            catch (Exception e)
            {
                await base.LogError(e, model);
                return null;
            }
        }

        /// <summary>
        /// Unlike the other public methods this has no try block, but LoadExpenseCategorySettings
        /// already turns any failure into an empty list.
        /// </summary>
        public async Task<List<int>> GetExpenseCategorySettings(int clinicId)
        {
            return await LoadExpenseCategorySettings(clinicId);
        }

        /// <summary>
        /// Normalizes the search model in place and returns the same instance.
        /// </summary>
        private async Task<ProfitLossReportSearchModel> Prequery(ProfitLossReportSearchModel model, string clinicUserId, int clinicId)
        {
            // A null or empty branch list is replaced by every branch the user has. A non-empty
            // list is passed to the access check instead. Lockers follow the same rule below.
            if (model.ClinicBranchList == null || model.ClinicBranchList.Count == 0)
            {
                model.ClinicBranchList = await GetClinicUserBranches(clinicUserId);
            }
            else
            {
                await CheckClinicUserClinicBranch(model.ClinicBranchList, clinicUserId);
            }

            if (model.ClinicLockerList == null || model.ClinicLockerList.Count == 0)
            {
                model.ClinicLockerList = await GetClinicUserLockers(clinicUserId);
            }
            else
            {
                await CheckClinicUserClinicLocker(model.ClinicLockerList, clinicUserId);
            }

            // Start dates move to 00:00:00 and end dates to 23:59:59, so the inclusive comparisons
            // in the queries cover whole days. For example, a one-day range becomes that day from
            // midnight to one second before the next midnight.
            model.DateFrom = DateTimeHelper.ChangeTime(model.DateFrom, 0, 0, 0, 0);
            model.DateTo = DateTimeHelper.ChangeTime(model.DateTo, 23, 59, 59, 0);
            model.CompareDateFrom = DateTimeHelper.ChangeTime(model.CompareDateFrom, 0, 0, 0, 0);
            model.CompareDateTo = DateTimeHelper.ChangeTime(model.CompareDateTo, 23, 59, 59, 0);

            // Only null triggers the saved setting. An explicitly empty list is kept, and later
            // steps read it as "all categories".
            if (model.ExpenseCategoryList == null)
            {
                model.ExpenseCategoryList = await LoadExpenseCategorySettings(clinicId);
            }

            return model;
        }

        /// <summary>
        /// Any failure while reading the config, and a missing id list, both give an empty list,
        /// which the summary treats as no category filter.
        /// </summary>
        private async Task<List<int>> LoadExpenseCategorySettings(int clinicId)
        {
            try
            {
                var config = await base.ClinicConfig<GeneralConfig>(clinicId, ClinicConfigTypeEnum.General);
                return config.ProfitLossExpenseCategoryIds ?? new List<int>();
            }
            catch
            {
                return new List<int>();
            }
        }

        /// <summary>
        /// Loads the config row with tracking, so the change to ConfigJson is written by
        /// SaveChangesAsync. Duplicate ids are removed before saving, so a list such as 3, 3, 5 is
        /// stored as 3, 5.
        /// </summary>
        private async Task SaveExpenseCategorySettings(List<int> categoryIds, int clinicId)
        {
            var clinicConfig = await db.ClinicConfigs.FirstOrDefaultAsync(s => s.ClinicId == clinicId && (int)s.ConfigId == (int)ClinicConfigTypeEnum.General);
            if (clinicConfig == null)
            {
                throw new Exception("Error in Clinic Config");
            }

            var generalConfig = JsonConvert.DeserializeObject<GeneralConfig>(clinicConfig.ConfigJson) ?? new GeneralConfig();
            generalConfig.ProfitLossExpenseCategoryIds = categoryIds.Distinct().ToList();
            clinicConfig.ConfigJson = JsonConvert.SerializeObject(generalConfig);
            await db.SaveChangesAsync();
        }

        /// <summary>
        /// Expands the chosen categories with all their children so that sub-category expenses
        /// count under a chosen parent. It returns an empty list, meaning "all categories" to
        /// the summary, when nothing is selected.
        /// </summary>
        private async Task<List<int>> ResolveExpenseCategoryIds(ProfitLossReportSearchModel model, int clinicId)
        {
            // The settings fallback only applies when the list is still null. After Prequery it is
            // normally already set.
            var selected = model.ExpenseCategoryList ?? await LoadExpenseCategorySettings(clinicId);
            if (selected.Count == 0)
            {
                return new List<int>();
            }

            var expanded = new List<int>(selected);
            // Distinct removes overlap when both a parent and one of its children were selected.
            expanded.AddRange(await _expenseCategoryService.GetAllChildren(selected));
            return expanded.Distinct().ToList();
        }

        /// <summary>
        /// Returns the comparison range for the selected comparison type. Both values are null when
        /// the primary dates are missing, when the type is unhandled, or when a custom range lacks
        /// either end.
        /// </summary>
        private static (DateTime? From, DateTime? To) ResolveComparisonDates(ProfitLossReportSearchModel model)
        {
            if (!model.DateFrom.HasValue || !model.DateTo.HasValue)
            {
                return (null, null);
            }

            switch (model.ComparisonType)
            {
                case ProfitLossComparisonTypeEnum.PreviousPeriod:
                    {
                        var (comparisonFrom, comparisonTo) = ResolvePreviousPeriod(model.DateFrom.Value, model.DateTo.Value);
                        return (comparisonFrom, comparisonTo);
                    }
                case ProfitLossComparisonTypeEnum.PreviousYear:
                    // Shifts both ends back by one year and keeps the time of day. AddYears moves
                    // 29 February to 28 February.
                    return (model.DateFrom.Value.AddYears(-1), model.DateTo.Value.AddYears(-1));
                case ProfitLossComparisonTypeEnum.CustomRange:
                    if (model.CompareDateFrom.HasValue && model.CompareDateTo.HasValue)
                    {
                        // These dates were already stretched to whole days by Prequery.
                        return (model.CompareDateFrom, model.CompareDateTo);
                    }
                    break;
            }

            return (null, null);
        }

        /// <summary>
        /// Builds a range of the same length that ends the day before the primary range starts. For
        /// example, day 11 00:00:00 to day 20 23:59:59 gives a span of 9 days 23:59:59. The
        /// comparison then ends on day 10 at 23:59:59 and starts on day 1 at 00:00:00, so both
        /// ranges cover ten days.
        /// </summary>
        private static (DateTime From, DateTime To) ResolvePreviousPeriod(DateTime dateFrom, DateTime dateTo)
        {
            var comparisonTo = dateFrom.AddDays(-1);
            comparisonTo = DateTimeHelper.ChangeTime(comparisonTo, 23, 59, 59, 0) ?? comparisonTo;
            var span = dateTo - dateFrom;
            var comparisonFrom = comparisonTo - span;
            comparisonFrom = DateTimeHelper.ChangeTime(comparisonFrom, 0, 0, 0, 0) ?? comparisonFrom;
            return (comparisonFrom, comparisonTo);
        }

        /// <summary>
        /// Computes one period's statement. dateFrom and dateTo drive the queries, while labelFrom
        /// and labelTo only feed the label and the stored dates. Each call resolves categories and
        /// runs its own set of queries.
        /// </summary>
        private async Task<ProfitLossSummaryModel> BuildSummary(int clinicId, ProfitLossReportSearchModel model, DateTime dateFrom, DateTime dateTo, DateTime? labelFrom, DateTime? labelTo)
        {
            var branchList = model.ClinicBranchList;
            var lockerList = model.ClinicLockerList;
            // The category list is expanded again on every call, including once for each trend
            // period.
            var expenseCategoryIds = await ResolveExpenseCategoryIds(model, clinicId);

            // This query is only composed here. Each SumIn or SumOut below adds its type filter
            // and runs as a separate database query.
            var moneyQuery = db.ClinicMoneyTransactions.AsNoTracking()
                .Where(s => s.ClinicId == clinicId
                    && branchList.Contains(s.ClinicBranchId)
                    && lockerList.Contains(s.ClinicLockerId)
                    && s.TransactionDate >= dateFrom
                    && s.TransactionDate <= dateTo);

            var patientMoney = await SumIn(moneyQuery, ClinicMoneyTransactionTypeEnum.Patient);
            var patientPackage = await SumIn(moneyQuery, ClinicMoneyTransactionTypeEnum.BuyPackage);
            var patientBundle = await SumIn(moneyQuery, ClinicMoneyTransactionTypeEnum.Bundle);
            // Manual income is any transaction with type id 0 and a positive In amount. The
            // matching Out side is offered only as a detail line and does not enter the summary.
            var manualIncome = await moneyQuery.Where(s => (int)s.TransactionTypeId == 0 && s.In > 0).SumAsync(s => s.In);

            var returnedPackage = await SumOut(moneyQuery, ClinicMoneyTransactionTypeEnum.A9_ReturnedPatientMoneyPackage);
            var returnedBundle = await SumOut(moneyQuery, ClinicMoneyTransactionTypeEnum.PatientBundle);
            var returnedReceipt = await SumOut(moneyQuery, ClinicMoneyTransactionTypeEnum.ReturnedOperationRecordReceipt);
            // Doctor payments stay out of returns and direct cost. They are subtracted only when
            // net profit is computed.
            var doctorPayments = await SumOut(moneyQuery, ClinicMoneyTransactionTypeEnum.DoctorExpense);

            // Expenses are summed per category in the database, giving one line per category
            // ordered by category code.
            var expenses = await db.Expenses.AsNoTracking()
                .Include(s => s.ExpenseCategory)
                .Where(s => s.ClinicId == clinicId
                    && branchList.Contains(s.ClinicBranchId)
                    && lockerList.Contains(s.ClinicLockerId)
                    && s.TransactionDate >= dateFrom
                    && s.TransactionDate <= dateTo)
                .Where(s => expenseCategoryIds.Count == 0 || (s.ExpenseCategoryId != null && expenseCategoryIds.Contains(s.ExpenseCategoryId.Value)))
                .GroupBy(e => new { e.ExpenseCategoryId, e.ExpenseCategory.Code, e.ExpenseCategory.Name })
                .Select(g => new ProfitLossLineModel
                {
                    LineItem = ProfitLossLineItemEnum.EXPENSES,
                    Key = string.Format("expense-{0}", g.Key.ExpenseCategoryId),
                    Title = g.Key.Name,
                    ExpenseCategoryId = g.Key.ExpenseCategoryId,
                    ExpenseCategoryCode = g.Key.Code,
                    Amount = g.Sum(e => e.Money),
                    IsExpense = true
                })
                .OrderBy(s => s.ExpenseCategoryCode)
                .ToListAsync();

            var totalExpenses = expenses.Sum(s => s.Amount);

            // Consumable cost has no locker filter, only branch and date. Each operation record
            // contributes the sum of its consumable prices, and those sums are added together in
            // memory.
            var operationConsumables = await db.OperationRecords.AsNoTracking()
                .Where(s => s.ClinicId == clinicId
                    && branchList.Contains(s.ClinicBranchId)
                    && s.OperationDate >= dateFrom
                    && s.OperationDate <= dateTo)
                .Select(o => new { TotalPrice = o.OperationRecordConsumable.Sum(oc => oc.Price) })
                .ToListAsync();
            var operationConsumableTotal = operationConsumables.Sum(s => s.TotalPrice);

            // Sales bills are compared against the calendar dates of the range, so the end bound
            // is midnight at the start of the last day and not 23:59:59.
            var salesConsumables = await db.SalesBills.AsNoTracking()
                .Where(s => s.ClinicId == clinicId
                    && branchList.Contains(s.ClinicBranchId)
                    && s.ReleaseDate >= dateFrom.Date
                    && s.ReleaseDate <= dateTo.Date)
                .Select(o => new { TotalPrice = o.SalesBillConsumable.Sum(oc => oc.Price) })
                .ToListAsync();
            var salesConsumableTotal = salesConsumables.Sum(s => s.TotalPrice);
            var directCostTotal = operationConsumableTotal + salesConsumableTotal;

            // Titles are fixed keys, not translated text. The Excel export writes them as they
            // are.
            var revenueLines = new List<ProfitLossLineModel>
            {
                Line(ProfitLossLineItemEnum.PATIENT_MONEY, "patient-money", "PatientMoneyTransaction", patientMoney),
                Line(ProfitLossLineItemEnum.PATIENT_PACKAGE, "patient-package", "PatientPackage", patientPackage),
                Line(ProfitLossLineItemEnum.PATIENT_BUNDLE, "patient-bundle", "PatientBundle", patientBundle),
                Line(ProfitLossLineItemEnum.MANUAL_INCOME, "manual-income", "ManualIncome", manualIncome)
            };

            var returnLines = new List<ProfitLossLineModel>
            {
                Line(ProfitLossLineItemEnum.RETURNED_PACKAGE, "return-package", "ReturnedPatientMoneyPackage", returnedPackage, isDeduction: true),
                Line(ProfitLossLineItemEnum.RETURNED_BUNDLE, "return-bundle", "ReturnedPatientBundle", returnedBundle, isDeduction: true),
                Line(ProfitLossLineItemEnum.RETURNED_OPERATION_RECEIPT, "return-receipt", "ReturnedOperationRecordReceipt", returnedReceipt, isDeduction: true)
            };

            var directCostLines = new List<ProfitLossLineModel>
            {
                Line(ProfitLossLineItemEnum.OPERATION_CONSUMABLES, "consumable-op", "OperationRecordConsumable", operationConsumableTotal, isExpense: true),
                Line(ProfitLossLineItemEnum.SALES_BILL_CONSUMABLES, "consumable-sales", "SalesBillConsumable", salesConsumableTotal, isExpense: true)
            };

            // Worked example: revenue 1000 minus returns 100 gives net revenue 900. Subtracting
            // direct cost 200 gives gross profit 700. Subtracting expenses 300 and doctor payments
            // 50 gives net profit 350.
            var totalRevenue = revenueLines.Sum(s => s.Amount);
            var totalReturns = returnLines.Sum(s => s.Amount);
            var netRevenue = totalRevenue - totalReturns;
            var grossProfit = netRevenue - directCostTotal;
            var netProfit = grossProfit - totalExpenses - doctorPayments;

            // ExpenseLines and OperatingExpenseLines point to the same list.
            // TotalOperatingExpenses adds doctor payments to the category expenses, and the
            // expense ratio uses that same combined figure.
            return new ProfitLossSummaryModel
            {
                Label = BuildPeriodLabel(labelFrom, labelTo),
                DateFrom = labelFrom,
                DateTo = labelTo,
                RevenueLines = revenueLines,
                TotalRevenue = totalRevenue,
                ReturnLines = returnLines,
                TotalReturns = totalReturns,
                NetRevenue = netRevenue,
                DirectCostLines = directCostLines,
                TotalDirectCost = directCostTotal,
                GrossProfit = grossProfit,
                ExpenseLines = expenses,
                TotalExpenses = totalExpenses,
                DoctorPayments = doctorPayments,
                OperatingExpenseLines = expenses,
                TotalOperatingExpenses = totalExpenses + doctorPayments,
                NetProfit = netProfit,
                GrossMarginPercent = Percent(grossProfit, netRevenue),
                NetMarginPercent = Percent(netProfit, netRevenue),
                ExpenseRatioPercent = Percent(totalExpenses + doctorPayments, netRevenue)
            };
        }

        /// <summary>
        /// Produces one point per period from BuildTrendPeriods. Each point takes its figures from
        /// a full BuildSummary over that period with the same branch, locker and category filters
        /// as the main report.
        /// </summary>
        private async Task<List<ProfitLossTrendPointModel>> BuildTrend(ProfitLossReportSearchModel model, int clinicId)
        {
            if (!model.DateFrom.HasValue || !model.DateTo.HasValue)
            {
                return new List<ProfitLossTrendPointModel>();
            }

            var periods = BuildTrendPeriods(model.DateFrom.Value, model.DateTo.Value, model.GroupBy);
            var trend = new List<ProfitLossTrendPointModel>();

            foreach (var period in periods)
            {
                var summary = await BuildSummary(clinicId, model, period.From, period.To, period.From, period.To);
                trend.Add(new ProfitLossTrendPointModel
                {
                    Label = period.Label,
                    DateFrom = period.From,
                    DateTo = period.To,
                    NetRevenue = summary.NetRevenue,
                    GrossProfit = summary.GrossProfit,
                    NetProfit = summary.NetProfit,
                    TotalOperatingExpenses = summary.TotalExpenses + summary.DoctorPayments
                });
            }

            return trend;
        }

        /// <summary>
        /// Splits the range into calendar days, months or years. The first and last periods are
        /// clipped to the range's own ends. Any other grouping value returns an empty list.
        /// </summary>
        private static List<(DateTime From, DateTime To, string Label)> BuildTrendPeriods(DateTime dateFrom, DateTime dateTo, ProfitLossGroupByEnum groupBy)
        {
            var periods = new List<(DateTime From, DateTime To, string Label)>();

            if (groupBy == ProfitLossGroupByEnum.Day)
            {
                // Loops on date parts only, so one period is produced per calendar day that the
                // range touches, including partial first and last days.
                for (var day = dateFrom.Date; day <= dateTo.Date; day = day.AddDays(1))
                {
                    var from = DateTimeHelper.ChangeTime(day, 0, 0, 0, 0) ?? day;
                    var to = DateTimeHelper.ChangeTime(day, 23, 59, 59, 0) ?? day;
                    periods.Add((from, to, day.ToString("yyyy-MM-dd")));
                }
                return periods;
            }

            if (groupBy == ProfitLossGroupByEnum.Month)
            {
                // The loop cursor starts on the first day of each month. For example, a range from
                // day 15 of one month to day 10 of the month two later gives three periods. The
                // first starts on day 15, the middle one covers its full month, and the last ends
                // on day 10 at the range end time.
                var cursor = new DateTime(dateFrom.Year, dateFrom.Month, 1);
                var end = new DateTime(dateTo.Year, dateTo.Month, 1);
                while (cursor <= end)
                {
                    var from = DateTimeHelper.ChangeTime(cursor, 0, 0, 0, 0) ?? cursor;
                    from = from < dateFrom ? dateFrom : from;
                    // The last day of the month is found by stepping to the next month's first day
                    // and back one day, which handles months of any length.
                    var monthEnd = cursor.AddMonths(1).AddDays(-1);
                    var to = DateTimeHelper.ChangeTime(monthEnd, 23, 59, 59, 0) ?? monthEnd;
                    to = to > dateTo ? dateTo : to;
                    periods.Add((from, to, cursor.ToString("yyyy-MM")));
                    cursor = cursor.AddMonths(1);
                }
                return periods;
            }

            if (groupBy == ProfitLossGroupByEnum.Year)
            {
                // Each year runs from 1 January 00:00:00 to 31 December 23:59:59, then is clipped
                // to the range, and is labelled with the year number.
                for (var year = dateFrom.Year; year <= dateTo.Year; year++)
                {
                    var from = DateTimeHelper.ChangeTime(new DateTime(year, 1, 1), 0, 0, 0, 0) ?? new DateTime(year, 1, 1);
                    from = from < dateFrom ? dateFrom : from;
                    var to = DateTimeHelper.ChangeTime(new DateTime(year, 12, 31), 23, 59, 59, 0) ?? new DateTime(year, 12, 31);
                    to = to > dateTo ? dateTo : to;
                    periods.Add((from, to, year.ToString()));
                }
            }

            return periods;
        }

        /// <summary>
        /// Compares six headline figures. Cost rows are inverted so that a drop in cost gives a
        /// positive difference. Totals are flagged with isTotal for the consumer to display
        /// differently.
        /// </summary>
        private static List<ProfitLossVarianceModel> BuildVariances(ProfitLossSummaryModel primary, ProfitLossSummaryModel comparison)
        {
            return new List<ProfitLossVarianceModel>
            {
                Variance("net-revenue", nameof(primary.NetRevenue), primary.NetRevenue, comparison.NetRevenue, isTotal: true),
                Variance("direct-cost", "DirectCost", primary.TotalDirectCost, comparison.TotalDirectCost, invert: true),
                Variance("gross-profit", nameof(primary.GrossProfit), primary.GrossProfit, comparison.GrossProfit, isTotal: true),
                Variance("expenses", "SelectedExpenses", primary.TotalExpenses, comparison.TotalExpenses, invert: true),
                Variance("doctor-payments", nameof(primary.DoctorPayments), primary.DoctorPayments, comparison.DoctorPayments, invert: true),
                Variance("net-profit", nameof(primary.NetProfit), primary.NetProfit, comparison.NetProfit, isTotal: true),
            };
        }

        /// <summary>
        /// Chooses the source query for the requested line item. The dates are read with ! because
        /// Detail has already checked them. Items without a dedicated branch go to the money
        /// transaction query.
        /// </summary>
        private IQueryable<ProfitLossDetailRowModel>? BuildDetailQuery(ProfitLossReportSearchModel model, int clinicId)
        {
            var branchList = model.ClinicBranchList;
            var lockerList = model.ClinicLockerList;
            var dateFrom = model.DateFrom!.Value;
            var dateTo = model.DateTo!.Value;
            var expenseCategoryIds = model.ExpenseCategoryList ?? new List<int>();
            var categoryId = model.ExpenseCategoryId;

            switch (model.LineItem)
            {
                case ProfitLossLineItemEnum.OPERATION_CONSUMABLES:
                    return db.OperationRecords.AsNoTracking()
                        .Include(s => s.Operation)
                        .Include(s => s.ClinicBranch)
                        .Where(s => s.ClinicId == clinicId
                            && branchList.Contains(s.ClinicBranchId)
                            && s.OperationDate >= dateFrom
                            && s.OperationDate <= dateTo)
                        .SelectMany(s => s.OperationRecordConsumable.Select(c => new ProfitLossDetailRowModel
                        {
                            Id = c.OperationRecordConsumableId,
                            Code = s.Code,
                            TransactionDate = s.OperationDate,
                            Title = c.Title ?? s.Operation.Name,
                            Amount = c.Price,
                            Notes = s.Notes,
                            BranchName = s.ClinicBranch.Name
                        }))
                        .OrderByDescending(s => s.TransactionDate);

                case ProfitLossLineItemEnum.SALES_BILL_CONSUMABLES:
                    return db.SalesBills.AsNoTracking()
                        .Include(s => s.ClinicBranch)
                        .Where(s => s.ClinicId == clinicId
                            && branchList.Contains(s.ClinicBranchId)
                            && s.ReleaseDate >= dateFrom.Date
                            && s.ReleaseDate <= dateTo.Date)
                        .SelectMany(s => s.SalesBillConsumable.Select(c => new ProfitLossDetailRowModel
                        {
                            Id = c.SalesBillConsumableId,
                            Code = s.Code,
                            TransactionDate = s.ReleaseDate,
                            Title = c.Title ?? s.Notes ?? "SalesBill",
                            Amount = c.Price,
                            Notes = s.Notes,
                            BranchName = s.ClinicBranch.Name
                        }))
                        .OrderByDescending(s => s.TransactionDate);

                case ProfitLossLineItemEnum.EXPENSES:
                    return db.Expenses.AsNoTracking()
                        .Include(s => s.ExpenseCategory)
                        .Include(s => s.ClinicBranch)
                        .Include(s => s.ClinicLocker)
                        .Where(s => s.ClinicId == clinicId
                            && branchList.Contains(s.ClinicBranchId)
                            && lockerList.Contains(s.ClinicLockerId)
                            && s.TransactionDate >= dateFrom
                            && s.TransactionDate <= dateTo
                            && ((categoryId != null && s.ExpenseCategoryId == categoryId)
                                || (categoryId == null && expenseCategoryIds.Count == 0 && s.ExpenseCategoryId == null)
                                || (categoryId == null && expenseCategoryIds.Count > 0 && s.ExpenseCategoryId != null && expenseCategoryIds.Contains(s.ExpenseCategoryId.Value))))
                        .Select(s => new ProfitLossDetailRowModel
                        {
                            Id = s.ExpenseId,
                            Code = s.ExpenseCategory != null ? s.ExpenseCategory.Code : null,
                            TransactionDate = s.TransactionDate,
                            Title = s.Title,
                            Amount = s.Money,
                            BranchName = s.ClinicBranch.Name,
                            LockerName = s.ClinicLocker.Name
                        })
                        .OrderByDescending(s => s.TransactionDate);

                default:
                    return BuildClinicMoneyDetailQuery(model, clinicId, branchList, lockerList, dateFrom, dateTo);
            }
        }

        /// <summary>
        /// Maps the line item to a transaction type and filters money transactions the same way the
        /// summary does. It returns null when the line item has neither a type nor a manual rule.
        /// </summary>
        private IQueryable<ProfitLossDetailRowModel>? BuildClinicMoneyDetailQuery(
            ProfitLossReportSearchModel model, int clinicId,
            List<int> branchList, List<int> lockerList, DateTime dateFrom, DateTime dateTo)
        {
            ClinicMoneyTransactionTypeEnum? type = model.LineItem switch
            {
                ProfitLossLineItemEnum.PATIENT_MONEY => ClinicMoneyTransactionTypeEnum.Patient,
                ProfitLossLineItemEnum.PATIENT_PACKAGE => ClinicMoneyTransactionTypeEnum.BuyPackage,
                ProfitLossLineItemEnum.PATIENT_BUNDLE => ClinicMoneyTransactionTypeEnum.Bundle,
                ProfitLossLineItemEnum.RETURNED_PACKAGE => ClinicMoneyTransactionTypeEnum.A9_ReturnedPatientMoneyPackage,
                ProfitLossLineItemEnum.RETURNED_BUNDLE => ClinicMoneyTransactionTypeEnum.PatientBundle,
                ProfitLossLineItemEnum.RETURNED_OPERATION_RECEIPT => ClinicMoneyTransactionTypeEnum.ReturnedOperationRecordReceipt,
                ProfitLossLineItemEnum.DOCTOR_PAYMENTS => ClinicMoneyTransactionTypeEnum.DoctorExpense,
                ProfitLossLineItemEnum.EXPENSE_PAYMENTS => ClinicMoneyTransactionTypeEnum.Expense,
                _ => null
            };

            var query = db.ClinicMoneyTransactions.AsNoTracking()
                .Include(s => s.ClinicBranch)
                .Include(s => s.ClinicLocker)
                .Where(s => s.ClinicId == clinicId
                    && branchList.Contains(s.ClinicBranchId)
                    && lockerList.Contains(s.ClinicLockerId)
                    && s.TransactionDate >= dateFrom
                    && s.TransactionDate <= dateTo);

            // Manual lines are checked before the type mapping, because they are chosen by type id
            // 0 together with the In or Out direction, not by a mapped type.
            if (model.LineItem == ProfitLossLineItemEnum.MANUAL_INCOME)
            {
                query = query.Where(s => (int)s.TransactionTypeId == 0 && s.In > 0);
            }
            else if (model.LineItem == ProfitLossLineItemEnum.MANUAL_EXPENSE)
            {
                query = query.Where(s => (int)s.TransactionTypeId == 0 && s.Out > 0);
            }
            else if (type != null)
            {
                query = query.Where(s => (int)s.TransactionTypeId == (int)type);
            }
            else
            {
                return null;
            }

            return query.Select(s => new ProfitLossDetailRowModel
            {
                Id = s.ClinicMoneyTransactionId,
                Code = s.Code,
                TransactionDate = s.TransactionDate,
                Title = s.Notes ?? s.TransactionTypeId.ToString(),
                Amount = s.In > 0 ? s.In : s.Out,
                Notes = s.Notes,
                BranchName = s.ClinicBranch.Name,
                LockerName = s.ClinicLocker.Name
            })
            .OrderByDescending(s => s.TransactionDate);
        }

        /// <summary>
        /// Sums In over all transactions of one type within the already filtered query. SumOut
        /// below does the same with Out.
        /// </summary>
        private static async Task<float> SumIn(IQueryable<ClinicMoneyTransaction> query, ClinicMoneyTransactionTypeEnum type)
        => await query.Where(s => (int)s.TransactionTypeId == (int)type).SumAsync(s => s.In);

        private static async Task<float> SumOut(IQueryable<ClinicMoneyTransaction> query, ClinicMoneyTransactionTypeEnum type)
        => await query.Where(s => (int)s.TransactionTypeId == (int)type).SumAsync(s => s.Out);

        private static ProfitLossLineModel Line(ProfitLossLineItemEnum lineItem, string key, string title, float amount, bool isDeduction = false, bool isExpense = false)
        => new()
        {
            LineItem = lineItem,
            Key = key,
            Title = title,
            Amount = amount,
            IsDeduction = isDeduction,
            IsExpense = isExpense
        };

        /// <summary>
        /// Returns 0 instead of dividing by zero, and otherwise a percentage rounded to two
        /// decimals. For example, gross profit 250 on net revenue 1000 gives 25.
        /// </summary>
        private static float Percent(float value, float total)
        => total == 0 ? 0 : MathF.Round(value / total * 100, 2);

        /// <summary>
        /// Formats a label such as "yyyy-MM-dd - yyyy-MM-dd". It returns an empty string when
        /// either end is missing.
        /// </summary>
        private static string BuildPeriodLabel(DateTime? from, DateTime? to)
        {
            if (from == null || to == null) { return string.Empty; }
            return $"{from:yyyy-MM-dd} - {to:yyyy-MM-dd}";
        }

        /// <summary>
        /// The change percent is computed before inversion, so it keeps the raw direction while
        /// Difference may be flipped. For example, primary 120 against comparison 100 gives
        /// difference 20 and change 20. With invert set, Difference becomes -20 and the change
        /// stays 20.
        /// </summary>
        private static ProfitLossVarianceModel Variance(string key, string title, float primary, float comparison, bool invert = false, bool isTotal = false)
        {
            var difference = primary - comparison;
            // A comparison value of zero gives a change of 0 instead of a division by zero.
            var changePercent = comparison == 0 ? 0 : MathF.Round(difference / comparison * 100, 2);
            if (invert)
            {
                difference = -difference;
            }

            return new ProfitLossVarianceModel
            {
                Key = key,
                Title = title,
                PrimaryAmount = primary,
                ComparisonAmount = comparison,
                Difference = difference,
                ChangePercent = changePercent,
                IsTotal = isTotal
            };
        }

        /// <summary>
        /// Writes one worksheet with the primary summary, then the comparison and the variance
        /// table if present. A second worksheet is added only when there are trend points.
        /// </summary>
        private static void ExportReportToExcel(ProfitLossReportResponseModel report, string filePath, string lang, ProfitLossReportSearchModel model)
        {
            // Only the exact value "ar" selects Arabic labels. Any other language gets English.
            var isAr = lang == "ar";
            using var workbook = new XLWorkbook();
            var sheet = workbook.Worksheets.Add(isAr ? "الأرباح والخسائر" : "Profit and Loss");

            var row = 1;
            sheet.Cell(row, 1).Value = isAr ? "قائمة الأرباح والخسائر" : "Profit and Loss Report";
            sheet.Cell(row, 1).Style.Font.Bold = true;
            row += 2;

            // row is passed by reference so that each block continues below the previous one. The
            // += 2 steps leave a blank row between blocks.
            WriteSummarySheet(sheet, ref row, report.Primary, isAr ? "الفترة الأساسية" : "Primary Period", isAr);

            if (report.Comparison != null)
            {
                row += 2;
                WriteSummarySheet(sheet, ref row, report.Comparison, isAr ? "فترة المقارنة" : "Comparison Period", isAr);
            }

            if (report.Variances.Count > 0)
            {
                row += 2;
                sheet.Cell(row, 1).Value = isAr ? "المقارنة" : "Variance";
                sheet.Cell(row, 1).Style.Font.Bold = true;
                row++;
                sheet.Cell(row, 1).Value = isAr ? "البند" : "Item";
                sheet.Cell(row, 2).Value = isAr ? "الأساسي" : "Primary";
                sheet.Cell(row, 3).Value = isAr ? "المقارنة" : "Comparison";
                sheet.Cell(row, 4).Value = isAr ? "الفرق" : "Difference";
                sheet.Cell(row, 5).Value = isAr ? "التغير %" : "Change %";
                row++;
                // Variance titles are the fixed keys set in BuildVariances, so they are not
                // translated.
                foreach (var item in report.Variances)
                {
                    sheet.Cell(row, 1).Value = item.Title;
                    sheet.Cell(row, 2).Value = item.PrimaryAmount;
                    sheet.Cell(row, 3).Value = item.ComparisonAmount;
                    sheet.Cell(row, 4).Value = item.Difference;
                    sheet.Cell(row, 5).Value = item.ChangePercent;
                    row++;
                }
            }

            if (report.Trend.Count > 0)
            {
                var trendSheet = workbook.Worksheets.Add(isAr ? "الاتجاه" : "Trend");
                var trendRow = 1;
                trendSheet.Cell(trendRow, 1).Value = isAr ? "الفترة" : "Period";
                trendSheet.Cell(trendRow, 2).Value = isAr ? "صافي الإيراد" : "Net Revenue";
                trendSheet.Cell(trendRow, 3).Value = isAr ? "إجمالي الربح" : "Gross Profit";
                trendSheet.Cell(trendRow, 4).Value = isAr ? "المصروفات" : "Expenses";
                trendSheet.Cell(trendRow, 5).Value = isAr ? "صافي الربح" : "Net Profit";
                trendRow++;
                foreach (var point in report.Trend)
                {
                    trendSheet.Cell(trendRow, 1).Value = point.Label;
                    trendSheet.Cell(trendRow, 2).Value = point.NetRevenue;
                    trendSheet.Cell(trendRow, 3).Value = point.GrossProfit;
                    // The Expenses column holds TotalOperatingExpenses, which includes doctor
                    // payments.
                    trendSheet.Cell(trendRow, 4).Value = point.TotalOperatingExpenses;
                    trendSheet.Cell(trendRow, 5).Value = point.NetProfit;
                    trendRow++;
                }
            }

            workbook.SaveAs(filePath);
        }

        /// <summary>
        /// Writes a period title and label, then revenue, returns and direct cost sections, each
        /// followed by its subtotal row. It then writes the expense section, doctor payments and
        /// net profit, and leaves row on the first free row after the block.
        /// </summary>
        private static void WriteSummarySheet(IXLWorksheet sheet, ref int row, ProfitLossSummaryModel summary, string title, bool isAr)
        {
            sheet.Cell(row, 1).Value = title;
            sheet.Cell(row, 2).Value = summary.Label;
            sheet.Cell(row, 1).Style.Font.Bold = true;
            row++;

            row = WriteSummarySection(sheet, row, isAr ? "الإيرادات" : "Revenue", summary.RevenueLines, summary.TotalRevenue, isAr);
            row = WriteSummarySection(sheet, row, isAr ? "المرتجعات" : "Returns", summary.ReturnLines, summary.TotalReturns, isAr);
            sheet.Cell(row, 1).Value = isAr ? "صافي الإيراد" : "Net Revenue";
            sheet.Cell(row, 2).Value = summary.NetRevenue;
            sheet.Row(row).Style.Font.Bold = true;
            row++;

            row = WriteSummarySection(sheet, row, isAr ? "التكلفة المباشرة" : "Direct Cost", summary.DirectCostLines, summary.TotalDirectCost, isAr);
            sheet.Cell(row, 1).Value = isAr ? "إجمالي الربح" : "Gross Profit";
            sheet.Cell(row, 2).Value = summary.GrossProfit;
            sheet.Row(row).Style.Font.Bold = true;
            row++;

            row = WriteSummarySection(sheet, row, isAr ? "مصروفات محددة" : "Selected Expenses", summary.ExpenseLines, summary.TotalExpenses, isAr);
            sheet.Cell(row, 1).Value = isAr ? "مدفوعات الأطباء" : "Doctor Payments";
            sheet.Cell(row, 2).Value = summary.DoctorPayments;
            sheet.Row(row).Style.Font.Bold = true;
            row++;

            sheet.Cell(row, 1).Value = isAr ? "صافي الربح" : "Net Profit";
            sheet.Cell(row, 2).Value = summary.NetProfit;
            sheet.Row(row).Style.Font.Bold = true;
            row++;
        }

        /// <summary>
        /// Writes a bold section heading, one row for each line with a non-zero amount, and a bold
        /// total row. It returns the next free row, so callers chain sections without overlap.
        /// </summary>
        private static int WriteSummarySection(IXLWorksheet sheet, int row, string sectionTitle, IEnumerable<ProfitLossLineModel> lines, float total, bool isAr)
        {
            sheet.Cell(row, 1).Value = sectionTitle;
            sheet.Cell(row, 1).Style.Font.Bold = true;
            row++;
            // Zero-amount lines are left out to keep the sheet short, but the total row is always
            // written, even when every line is zero.
            foreach (var line in lines.Where(l => l.Amount != 0))
            {
                sheet.Cell(row, 1).Value = line.Title;
                sheet.Cell(row, 2).Value = line.Amount;
                row++;
            }

            sheet.Cell(row, 1).Value = isAr ? "الإجمالي" : "Total";
            sheet.Cell(row, 2).Value = total;
            sheet.Row(row).Style.Font.Bold = true;
            return row + 1;
        }
    }
}
