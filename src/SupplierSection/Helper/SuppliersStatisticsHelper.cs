/*
 * Builds per-supplier money summaries for one clinic, then returns them as a paged result or
 * writes them to an Excel file. GetGroupedSummaries runs three separate queries for suppliers,
 * money transactions and uncollected bank checks. It joins them in memory by supplier id and
 * computes each balance as in minus out minus checks. Unless a single supplier is requested, it
 * then filters the rows by summary type. AllSuppliersStatistics pages those rows, and
 * ExportSuppliersStatisticsReport passes them with a title and a file path to ExportReportToExcel.
 */
using AutoMapper;
using ClinicModel.SupplierSection;
using Microsoft.EntityFrameworkCore;
using Chronicle.Services;
using HealthyPlusCore.Enums;
using HealthyPlusModel.SupplierSection;
using Microsoft.AspNetCore.Http;
using HealthyPlusCommonHelper.HealthyPlusFile.Services;
using ClosedXML.Excel;
using HealthyPlusModel;
using System.Globalization;
using HealthyPlusCore.Models;

namespace ClinicService.SupplierSection.Helper
{
    /// <summary>
    /// The primary constructor hands the shared dependencies to BaseService and keeps only the file
    /// helper for this class.
    /// </summary>
    public class SuppliersStatisticsHelper(
        HealthyPlusContext db,
        IExternalApiLoggingService externalLogService,
        IMapper mapper,
        IErrorLoggingService errorLogger,
        IHttpContextAccessor httpContextAccessor,
        IFileHelper fileHelper) : BaseService(db, externalLogService, mapper, errorLogger, httpContextAccessor), ISuppliersStatisticsHelper
    {
        /// <summary>
        /// Used only by the export path to resolve where the workbook is written.
        /// </summary>
        private readonly IFileHelper fileHelper = fileHelper;
        /// <summary>
        /// Returns null when the clinic has no matching suppliers. When SupplierId is set, it
        /// returns that supplier's single row instead of a page. Otherwise Total is counted before
        /// paging: with 25 rows, Skip 20 and Take 10, Data holds 5 rows and Total is 25. If the
        /// type filter removes every row, the result has empty Data and Total 0.
        /// </summary>
        public async Task<object?> AllSuppliersStatistics(SupplierSummarySearchModel model, int clinicId)
        {
            var summaries = await GetGroupedSummaries(model, clinicId);
            if (summaries == null)
            {
                return null;
            }

            if (model.SupplierId != null)
            {
                return summaries.FirstOrDefault();
            }

            return new SearchResponseViewModel
            {
                Data = summaries.Skip(model.Skip).Take(model.Take).ToList(),
                Total = summaries.Count
            };
        }

        /// <summary>
        /// Returns the written file path, or null when there is nothing to export or any step
        /// throws, so a null result means no file was produced.
        /// </summary>
        public async Task<string?> ExportSuppliersStatisticsReport(SupplierSummarySearchModel model, int clinicId, string clinicUserId, string lang)
        {
            try
            {
                var dataToExport = await GetGroupedSummaries(model, clinicId);

                if (dataToExport == null || dataToExport.Count == 0)
                    return null;

                // Any type other than OverDue or Advance, Balance included, gets the general
                // title.
                string title = model.Type switch
                {
                    SupplierSummaryTypeEnum.OverDue => "تقرير الموردين - المستحقات المتأخرة",
                    SupplierSummaryTypeEnum.Advance => "تقرير الموردين - رصيد المورد",
                    _ => "تقرير الموردين - الكل"
                };

                // The path is derived from the clinic, the user and this method's name, with an
                // xlsx extension.
                var filePath = fileHelper.GetReportPath(clinicId, clinicUserId, nameof(ExportSuppliersStatisticsReport), "xlsx");
                ExportReportToExcel(dataToExport, filePath, lang, title);

                return filePath;
            }
            catch (Exception ex)
            {
                // The exception is logged together with the search model before null is returned.
                await LogError(ex, model);
                return null;
            }
        }

        /// <summary>
        /// Returns null only when no supplier matches. An empty list means suppliers exist but none
        /// passed the type filter.
        /// </summary>
        private async Task<List<SupplierStatisticsRow>?> GetGroupedSummaries(SupplierSummarySearchModel model, int clinicId)
        {
            // Every query is scoped to the clinic. When SupplierId is set, the same narrowing is
            // repeated on all three queries so only that supplier's rows are loaded.
            var supplierQuery = db.Suppliers.Where(s => s.ClinicId == clinicId);

            if (model.SupplierId != null)
            {
                supplierQuery = supplierQuery.Where(s => s.SupplierId == model.SupplierId.Value);
            }

            var suppliers = await supplierQuery
                .Select(s => new
                {
                    s.SupplierId,
                    s.Name,
                    s.Email,
                    s.Mobile,
                    s.SupplierCompanyId,
                    CompanyName = s.SupplierCompany == null ? null : s.SupplierCompany.Name,
                    s.Code,
                    s.ClinicId
                })
                .ToListAsync();

            if (!suppliers.Any())
            {
                return null;
            }

            var transactionQuery = db.SupplierMoneyTransactions.Where(s => s.ClinicId == clinicId);
            if (model.SupplierId != null)
            {
                transactionQuery = transactionQuery.Where(s => s.SupplierId == model.SupplierId.Value);
            }

            var transactions = await transactionQuery
                .Select(s => new
                {
                    s.SupplierId,
                    s.In,
                    s.Out
                })
                .ToListAsync();

            var bankChecksQuery = db.SupplierBankChecks
                .Where(s => s.ClinicId == clinicId);

            if (model.SupplierId != null)
            {
                bankChecksQuery = bankChecksQuery.Where(s => s.SupplierId == model.SupplierId.Value);
            }

            // Collected checks are excluded, so TotalBankCheck counts only checks still
            // outstanding.
            var bankChecks = await bankChecksQuery.Where(s => !s.IsCollected)
                .Select(s => new
                {
                    s.SupplierId,
                    s.Value,
                })
                .ToListAsync();

            // GroupJoin keeps every supplier, even one with no transactions or checks. Sums over
            // its empty groups are 0, so its balance is 0.
            var groupedSummaries = suppliers.GroupJoin(
                        transactions,
                        supplier => supplier.SupplierId,
                        transaction => transaction.SupplierId,
                        (supplier, supplierTransactions) => new
                        {
                            Supplier = supplier,
                            Transactions = supplierTransactions
                        })
                    .GroupJoin(
                        bankChecks,
                        group => group.Supplier.SupplierId,
                        check => check.SupplierId,
                        (group, supplierChecks) => new
                        {
                            group.Supplier,
                            group.Transactions,
                            Checks = supplierChecks
                        })
                    .Select(group =>
                    {
                        var totalIn = group.Transactions.Sum(t => t.In);
                        var totalOut = group.Transactions.Sum(t => t.Out);
                        // Check values are cast to float so all three totals share the row's float
                        // type.
                        var totalBankChecks = group.Checks.Sum(c => (float)c.Value);
                        // Example: In 1000, Out 300 and outstanding checks 200 give a Balance of
                        // 500.
                        return new SupplierStatisticsRow
                        {
                            SupplierId = group.Supplier.SupplierId,
                            Name = group.Supplier.Name,
                            Email = group.Supplier.Email,
                            Mobile = group.Supplier.Mobile,
                            SupplierCompanyId = group.Supplier.SupplierCompanyId,
                            CompanyName = group.Supplier.CompanyName,
                            Code = group.Supplier.Code,
                            ClinicId = group.Supplier.ClinicId,
                            TotalIn = totalIn,
                            TotalOut = totalOut,
                            TotalBankCheck = totalBankChecks,
                            Balance = totalIn - totalOut - totalBankChecks
                        };
                    })
                    .ToList();

            // A single requested supplier skips the type filter and is returned whatever its
            // balance.
            if (model.SupplierId != null)
            {
                return groupedSummaries;
            }

            // Balance keeps all rows, OverDue keeps negative balances and Advance keeps positive
            // ones. A zero balance appears only under Balance, and any other enum value yields an
            // empty list.
            return groupedSummaries
                .Where(s => model.Type switch
                {
                    SupplierSummaryTypeEnum.Balance => true,
                    SupplierSummaryTypeEnum.OverDue => s.Balance < 0,
                    SupplierSummaryTypeEnum.Advance => s.Balance > 0,
                    _ => false,
                }).ToList();
        }

        /// <summary>
        /// An in-memory row for one supplier that feeds both the paged response and the
        /// spreadsheet.
        /// </summary>
        private sealed class SupplierStatisticsRow
        {
            public int SupplierId { get; init; }
            public string? Name { get; init; }
            public string? Email { get; init; }
            public string? Mobile { get; init; }
            public int? SupplierCompanyId { get; init; }
            public string? CompanyName { get; init; }
            public int Code { get; init; }
            public int ClinicId { get; init; }
            public float TotalIn { get; init; }
            public float TotalOut { get; init; }
            public float TotalBankCheck { get; init; }
            /// <summary>
            /// Derived as TotalIn minus TotalOut minus TotalBankCheck; its sign drives the type
            /// filter.
            /// </summary>
            public float Balance { get; init; }
        }

        /// <summary>
        /// Writes one sheet: a merged title row, a styled header row, one row per supplier, then
        /// autofit, centering, an autofilter and a page header. The result is saved to filePath.
        /// </summary>
        private static void ExportReportToExcel(List<SupplierStatisticsRow> data, string filePath, string lang, string title)
        {
            using var workbook = new XLWorkbook();
            var ws = workbook.Worksheets.Add("data");

            // Only "ar" flips the sheet to right-to-left. Column headers and the title are written
            // in Arabic whatever lang is.
            if (lang == "ar")
            {
                ws.RightToLeft = true;
            }

            // Must match the nine columns written below, because the merge, autofit, centering and
            // filter ranges all use it.
            var totalColumns = 9;
            var headerRow = 1;

            // The title fills row 1 across all columns. headerRow is then advanced so the column
            // headers land in row 2.
            ws.Cell(headerRow, 1).Value = title;
            ws.Range(headerRow, 1, headerRow, totalColumns).Merge();
            var mergedHeader = ws.Cell(headerRow, 1);
            mergedHeader.Style.Font.Bold = true;
            mergedHeader.Style.Font.FontSize = 24;
            mergedHeader.Style.Fill.BackgroundColor = XLColor.LightGreen;
            mergedHeader.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            headerRow++;

            ws.Cell(headerRow, 1).Value = "#";
            ws.Cell(headerRow, 2).Value = "اسم المورد";
            ws.Cell(headerRow, 3).Value = "البريد الإلكتروني";
            ws.Cell(headerRow, 4).Value = "الموبايل";
            ws.Cell(headerRow, 5).Value = "الشركة";
            ws.Cell(headerRow, 6).Value = "إجمالي الوارد";
            ws.Cell(headerRow, 7).Value = "إجمالي الصادر";
            ws.Cell(headerRow, 8).Value = "إجمالي الشيكات";
            ws.Cell(headerRow, 9).Value = "رصيد المورد";

            var firstRow = ws.Range(headerRow, 1, headerRow, 9);
            firstRow.Style.Font.Bold = true;
            firstRow.Style.Fill.BackgroundColor = XLColor.LightGray;
            firstRow.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            firstRow.Style.Font.FontSize = 12;


            // Freezing through row 2 keeps the title and headers visible while scrolling. The
            // repeat setting prints header row 2 at the top of each page.
            ws.SheetView.FreezeRows(headerRow);

            ws.PageSetup.SetRowsToRepeatAtTop($"{headerRow}:{headerRow}");

            // This culture is used only to format the date in the page header.
            var arCulture = new CultureInfo("ar-EG");
            arCulture.NumberFormat.NativeDigits = new[] { "٠", "١", "٢", "٣", "٤", "٥", "٦", "٧", "٨", "٩" };
            arCulture.NumberFormat.DigitSubstitution = DigitShapes.NativeNational;


            for (int i = 0; i < data.Count; i++)
            {
                var item = data[i];
                // Data starts right under the headers, so the first supplier goes in row 3.
                int currentRowNo = i + headerRow + 1;

                // The "#" column holds the supplier Code, not a running index.
                ws.Cell(currentRowNo, 1).Value = item.Code;
                ws.Cell(currentRowNo, 2).Value = item.Name;
                ws.Cell(currentRowNo, 3).Value = item.Email;
                ws.Cell(currentRowNo, 4).Value = item.Mobile;
                ws.Cell(currentRowNo, 5).Value = item.CompanyName;
                ws.Cell(currentRowNo, 6).Value = item.TotalIn;
                ws.Cell(currentRowNo, 6).Style.NumberFormat.Format = "#,##0.00";
                ws.Cell(currentRowNo, 7).Value = item.TotalOut;
                ws.Cell(currentRowNo, 7).Style.NumberFormat.Format = "#,##0.00";
                ws.Cell(currentRowNo, 8).Value = item.TotalBankCheck;
                ws.Cell(currentRowNo, 8).Style.NumberFormat.Format = "#,##0.00";
                ws.Cell(currentRowNo, 9).Value = item.Balance;
                ws.Cell(currentRowNo, 9).Style.NumberFormat.Format = "#,##0.00";
            }

            // Columns are autofitted only after every value is written, so the widths reflect the
            // data.
            ws.Columns(1, totalColumns).AdjustToContents();

            // A second pass centers each data cell and fits each row's height.
            for (int i = 0; i < data.Count; i++)
            {
                int currentRowNo = i + headerRow + 1;

                for (int j = 1; j <= totalColumns; j++)
                {
                    ws.Cell(currentRowNo, j).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                }
                ws.Row(currentRowNo).AdjustToContents();
            }

            // Spans from the header row to the last data row. For example, with 5 suppliers it
            // covers rows 2 to 7.
            var tableRange = ws.Range(headerRow, 1, headerRow + data.Count, totalColumns);
            tableRange.SetAutoFilter();

            // &P and &N are Excel header codes for the current page and the page count.
            ws.PageSetup.Header.Right.AddText($"Page &P of &N");
            // The date comes from the server's local clock at export time.
            ws.PageSetup.Header.Left.AddText(DateTime.Now.ToString("yyyy / MM / dd", arCulture));

            // The workbook is disposed by the using declaration after it is saved.
            workbook.SaveAs(filePath);
        }
    }
}
