/*
 * Runs a per-clinic statistics stored procedure over operation records and either returns its rows
 * or writes them to an Excel file. GetStatisticsData is the shared path for both: it normalises
 * the date range, builds the EXEC statement and falls back to a narrower row shape when the
 * procedure's result lacks TotalTransfer. Search returns those rows directly.
 * ExportOperationRecordStatisticsReport passes them to ExportReportToExcel with a title chosen by
 * report type and returns the file path. Both public methods return null on failure, and errors
 * are logged through the base class.
 */
using ClinicModel.OperationRecordSection;
using HealthyPlusCommonHelper.HealthyPlusFile.Services;
using HealthyPlusCore.Helpers;
using HealthyPlusModel;
using HealthyPlusModel.OperationRecordSection;
using Chronicle.Services;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;

namespace ClinicService.OperationRecordSection
{
    public class OperationRecordStatisticsService : BaseService, IOperationRecordStatisticsService
    {
        /// <summary>
        /// Supplies the target file path for exported reports; it is set once in the constructor.
        /// </summary>
        private IFileHelper _fileHelper;

        public OperationRecordStatisticsService(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IMapper mapper, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor, IFileHelper fileHelper)
        : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
            _fileHelper = fileHelper;
        }

        /// <summary>
        /// Returns null when Type contains non-alphanumeric characters or the query fails, so
        /// callers must handle null as well as an empty list.
        /// </summary>
        public async Task<List<SP_OperationRecordStatistics>> Search(OperationRecordStatisticsSearchModel model, int clinicId, string clinicUserId)
        {
            return await GetStatisticsData(model, clinicId, clinicUserId);
        }

        /// <summary>
        /// Returns the saved file path, or null when GetStatisticsData gave null or when building
        /// or saving the workbook threw.
        /// </summary>
        public async Task<string> ExportOperationRecordStatisticsReport(OperationRecordStatisticsSearchModel model, int clinicId, string clinicUserId, string lang)
        {
            string sql = "";
            try
            {
                List<SP_OperationRecordStatistics> d = await GetStatisticsData(model, clinicId, clinicUserId);
                // Null here covers both a rejected Type and a logged query failure, so no file is
                // created in either case.
                if (d == null)
                {
                    return null;
                }
                // A null or unrecognised Type falls to the default arm, which gives the same title
                // as "ByOperationCategory".
                string title = model.Type switch
                {
                    "ByOperationCategory" => "الإحصائيات باستخدام تصنيف الإجراءات",
                    "ByDoctor" => "الإحصائيات باستخدام الأطباء",
                    "ByOperation" => "الإحصائيات بإستخدام الإجراءات",
                    _ => "الإحصائيات باستخدام تصنيف الإجراءات",
                };
                // The report name and extension are passed to the file helper, which decides the
                // folder from the clinic and user.
                string path = _fileHelper.GetReportPath(clinicId, clinicUserId, "OperationRecordStatisticsReport", "xlsx");
                // The workbook is built and saved synchronously inside the try, so any write error
                // is caught below.
                ExportReportToExcel(d, path, lang, title);
                return path;
            }
            catch (Exception ex)
            {
                await LogError(ex, new { model, sql });
                return null;
            }
        }

        /// <summary>
        /// This mutates the caller's model: after it runs, the model's date bounds hold the
        /// normalised values.
        /// </summary>
        private async Task<List<SP_OperationRecordStatistics>> GetStatisticsData(OperationRecordStatisticsSearchModel model, int clinicId, string clinicUserId)
        {
            // The arguments set the start to midnight and the end to 23:59:59, so a range given as
            // a single day at 14:30 for both bounds covers that whole day.
            model.OperationDateFrom = DateTimeHelper.ChangeTime(model.OperationDateFrom, 0, 0, 0, 0);
            model.OperationDateTo = DateTimeHelper.ChangeTime(model.OperationDateTo, 23, 59, 59, 0);
            // Type is pasted into the procedure name, so only letters and digits are accepted. A
            // null or empty Type passes the check and calls the base procedure
            // SP_OperationRecordStatistics with no suffix.
            if (model.Type != null && !model.Type.All(char.IsLetterOrDigit))
            {
                return null;
            }
            // A missing branch id becomes the SQL literal NULL, and a missing date becomes an
            // empty N'' string. Present dates are written as "yyyyMMdd HH:mm:ss", for example
            // 20xx0315 23:59:59.
            string sql = $@"EXEC [dbo].[SP_OperationRecordStatistics{model.Type}]
                            @clinicId = {clinicId},
		                    @clinicBranchId = {(!model.ClinicBranchId.HasValue ? "NULL" : model.ClinicBranchId)},
		                    @operationDateFrom = N'{model.OperationDateFrom?.ToString("yyyyMMdd HH:mm:ss") ?? ""}',
		                    @operationDateTo = N'{model.OperationDateTo?.ToString("yyyyMMdd HH:mm:ss") ?? ""}'";
            try
            {
                // FromSqlRaw maps each result row onto the SP_OperationRecordStatistics entity
                // set.
                return await db.SP_OperationRecordStatistics.FromSqlRaw(sql).ToListAsync();
            }
            catch (Exception ex) when (IsMissingTotalTransferColumn(ex))
            {
                // The stored procedure may not return TotalTransfer yet.
                List<SP_OperationRecordStatisticsLegacy> legacy = await db.Database.SqlQueryRaw<SP_OperationRecordStatisticsLegacy>(sql).ToListAsync();
                // Each legacy row is copied field by field, and TotalTransfer is filled with zero.
                return legacy.Select(MapLegacyRow).ToList();
            }
            catch (Exception ex)
            {
                // Any other failure is logged together with the exact SQL text, and null is
                // returned.
                await LogError(ex, new { model, sql });
                return null;
            }
        }

        /// <summary>
        /// Matches on ex.ToString(), which includes inner exceptions and the stack trace. Any
        /// exception whose text mentions one of these three phrases takes the legacy retry, not
        /// only the missing-column case.
        /// </summary>
        private static bool IsMissingTotalTransferColumn(Exception ex)
        {
            string s = ex.ToString();
            return s.Contains("TotalTransfer", StringComparison.OrdinalIgnoreCase)
                   || s.Contains("was not present", StringComparison.OrdinalIgnoreCase)
                   || s.Contains("required column", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds the current row type from a legacy row. Every shared field is carried over
        /// unchanged, so the export's transfer column shows 0 for these rows.
        /// </summary>
        private static SP_OperationRecordStatistics MapLegacyRow(SP_OperationRecordStatisticsLegacy row)
        {
            return new SP_OperationRecordStatistics
            {
                Id = row.Id,
                Name = row.Name,
                TotalPrice = row.TotalPrice,
                TotalConsumable = row.TotalConsumable,
                TotalPaid = row.TotalPaid,
                OverdueReceivables = row.OverdueReceivables,
                DoctorCost = row.DoctorCost,
                CenterCost = row.CenterCost,
                TotalCash = row.TotalCash,
                TotalPackage = row.TotalPackage,
                TotalBundle = row.TotalBundle,
                TotalTransfer = 0,
                Number = row.Number
            };
        }

        /// <summary>
        /// Row 1 holds the merged title, row 2 holds the twelve headers, and data starts at row 3
        /// in the same order as the list. Column order must match the header cells written below.
        /// </summary>
        public static void ExportReportToExcel(List<SP_OperationRecordStatistics> data, string filePath, string lang, string title)
        {
            using (var workbook = new XLWorkbook())
            {
                var worksheet = workbook.Worksheets.Add("data");
                // Only the exact value "ar" flips the sheet to right-to-left; any other lang
                // leaves it left-to-right.
                if (lang == "ar")
                {
                    worksheet.RightToLeft = true;
                }
                // Despite its name, this holds the current row index; it is 1 for the title and 2
                // for the header after the increment.
                int columnCountOffset = 1;
                worksheet.Cell(columnCountOffset, 1).Value = title;
                worksheet.Range(columnCountOffset, 1, columnCountOffset, 12).Merge();
                var cell = worksheet.Cell(columnCountOffset, 1);
                cell.Style.Font.Bold = true;
                cell.Style.Font.FontSize = 24;
                cell.Style.Fill.BackgroundColor = XLColor.LightGreen;
                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                columnCountOffset++;
                worksheet.Cell(columnCountOffset, 1).Value = "#";
                worksheet.Cell(columnCountOffset, 2).Value = "الاسم";
                worksheet.Cell(columnCountOffset, 3).Value = "عدد الاجراءات";
                worksheet.Cell(columnCountOffset, 4).Value = "اجمالى التكلفة";
                worksheet.Cell(columnCountOffset, 5).Value = "اجمالى المستهلكات";
                worksheet.Cell(columnCountOffset, 6).Value = "اجمالى المدفوع";
                worksheet.Cell(columnCountOffset, 7).Value = "اجمالى تكلفة الأطباء";
                worksheet.Cell(columnCountOffset, 8).Value = "صافي المركز";
                worksheet.Cell(columnCountOffset, 9).Value = "مدفوع فيزا / كاش";
                worksheet.Cell(columnCountOffset, 10).Value = "مدفوع باستخدام الباقة";
                worksheet.Cell(columnCountOffset, 11).Value = "مدفوع باستخدام العرض";
                worksheet.Cell(columnCountOffset, 12).Value = "مدفوع بتحويل بين العملاء";
                var headerRange = worksheet.Range(columnCountOffset, 1, columnCountOffset, 12);
                headerRange.Style.Font.Bold = true;
                headerRange.Style.Fill.BackgroundColor = XLColor.LightGray;
                headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                headerRange.Style.Font.FontSize = 12;
                // Freezes the top two rows, title and header, so they stay visible while
                // scrolling.
                worksheet.SheetView.FreezeRows(columnCountOffset);
                // When printed, only the header row, row 2, repeats on every page; the title does
                // not repeat.
                worksheet.PageSetup.SetRowsToRepeatAtTop($"{columnCountOffset}:{columnCountOffset}");
                // This culture is used only for the page-header date below, not for any cell
                // values.
                CultureInfo culture = new CultureInfo("ar-EG");
                culture.NumberFormat.NativeDigits = new[]
                {
            "٠", "١", "٢", "٣", "٤", "٥", "٦", "٧", "٨", "٩"
        };
                culture.NumberFormat.DigitSubstitution = DigitShapes.NativeNational;
                for (int i = 0; i < data.Count; i++)
                {
                    // With the header on row 2, item 0 goes to row 3 and item i goes to row i + 3.
                    int row = i + columnCountOffset + 1;
                    var statistics = data[i];
                    worksheet.Cell(row, 1).Value = statistics.Id;
                    worksheet.Cell(row, 2).Value = statistics.Name;
                    worksheet.Cell(row, 3).Value = statistics.Number;
                    worksheet.Cell(row, 4).Value = statistics.TotalPrice;
                    // The thousands-and-two-decimals format is applied to columns 4 and 6 to 12.
                    // Columns 3 and 5 keep the default cell format.
                    worksheet.Cell(row, 4).Style.NumberFormat.Format = "#,##0.00";
                    worksheet.Cell(row, 5).Value = statistics.TotalConsumable;
                    worksheet.Cell(row, 6).Value = statistics.TotalPaid;
                    worksheet.Cell(row, 6).Style.NumberFormat.Format = "#,##0.00";
                    worksheet.Cell(row, 7).Value = statistics.DoctorCost;
                    worksheet.Cell(row, 7).Style.NumberFormat.Format = "#,##0.00";
                    worksheet.Cell(row, 8).Value = statistics.CenterCost;
                    worksheet.Cell(row, 8).Style.NumberFormat.Format = "#,##0.00";
                    worksheet.Cell(row, 9).Value = statistics.TotalCash;
                    worksheet.Cell(row, 9).Style.NumberFormat.Format = "#,##0.00";
                    worksheet.Cell(row, 10).Value = statistics.TotalPackage;
                    worksheet.Cell(row, 10).Style.NumberFormat.Format = "#,##0.00";
                    worksheet.Cell(row, 11).Value = statistics.TotalBundle;
                    worksheet.Cell(row, 11).Style.NumberFormat.Format = "#,##0.00";
                    worksheet.Cell(row, 12).Value = statistics.TotalTransfer;
                    worksheet.Cell(row, 12).Style.NumberFormat.Format = "#,##0.00";
                }
                // Column widths are fitted only after all values are written, so they account for
                // the widest data.
                worksheet.Columns(1, 12).AdjustToContents();
                // A second pass over the same data rows centres all twelve cells and fits each
                // row's height.
                for (int i = 0; i < data.Count; i++)
                {
                    int row = i + columnCountOffset + 1;
                    for (int j = 1; j <= 12; j++)
                    {
                        worksheet.Cell(row, j).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    }
                    worksheet.Row(row).AdjustToContents();
                }
                // The filter spans from the header row to the last data row. With an empty list it
                // covers only the header.
                worksheet.Range(columnCountOffset, 1, columnCountOffset + data.Count, 12).SetAutoFilter();
                // &P and &N are Excel header codes that print as the current page number and the
                // total page count.
                worksheet.PageSetup.Header.Right.AddText("Page &P of &N");
                // The export date, formatted year/month/day with the culture built above, goes at
                // the left of the page header.
                worksheet.PageSetup.Header.Left.AddText(DateTime.Now.ToString("yyyy / MM / dd", culture));
                // The workbook is written to filePath, and the using block then disposes it.
                workbook.SaveAs(filePath);
            }
        }
    }
}
