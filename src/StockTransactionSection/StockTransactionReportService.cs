/*
 * Builds clinic stock reports (actual stock, balances per store and a transaction log) and returns
 * each one either as a search response or as an Excel file on disk. Every entry point first
 * settles which stores to search. When none are given it fills in the user's stores, and a
 * supplied list is checked instead. The actual-stock and log paths also stretch the date range to
 * whole days through FillStoresAndWholeDays. Queries go to the stock transaction helper, and the
 * export methods then ask the file helper for a path and write the workbook with ClosedXML. Errors
 * raised inside the try blocks are logged together with the search model and come back as null.
 */
using AutoMapper;
using ClinicService.StockTransactionSection.Helper;
using ClinicModel.StockTransactionSection;
using Chronicle.Services;
using HealthyPlusCommonHelper.HealthyPlusFile.Services;
using HealthyPlusCore.Enums;
using HealthyPlusCore.Helpers;
using HealthyPlusCore.Models;
using HealthyPlusModel;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using ClosedXML.Excel;
using System.Globalization;

namespace ClinicService.StockTransactionSection
{
    /// <summary>
    /// Ties search preparation, the query helper and the two Excel writers together. The methods
    /// that take a search model change that model in place, so callers see the filled store list
    /// and any widened dates after the call returns.
    /// </summary>
    public class StockTransactionReportService : BaseService, IStockTransactionReportService
    {
        /// <summary>
        /// Runs the stock queries: every search result and every row list written to a workbook
        /// comes from this helper.
        /// </summary>
        private IStockTransactionHelper _serviceHelper;
        /// <summary>
        /// Supplies the output path for each exported workbook.
        /// </summary>
        private IFileHelper _fileHelper;

        /// <summary>
        /// The first five dependencies go to the base constructor. Only the stock helper and the
        /// file helper are kept in this class.
        /// </summary>
        public StockTransactionReportService(HealthyPlusContext db,
                        IExternalApiLoggingService externalLogService,
                        IMapper mapper,
                        IStockTransactionHelper stockTransactionHelper,
                        IErrorLoggingService errorLogger,
                         IHttpContextAccessor httpContextAccessor,
                         IFileHelper fileHelper) : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
            _serviceHelper = stockTransactionHelper;
            _fileHelper = fileHelper;
        }
        #region Excel
        /// <summary>
        /// Returns the path of the written actual-stock workbook, or null when the helper gives no
        /// list or writing throws. Preparation and the query run before the try block, so errors
        /// there reach the caller instead of being logged here.
        /// </summary>
        public async Task<string> ExportActualStockDrug(StockTransactionReportSearchModel model,
                            int clinicId, string clinicUserId,string lang)
        {

            // The export fills or checks the store list and widens the dates, as ActualStockDrug does.
            await FillStoresAndWholeDays(model, clinicUserId);
            List<StockTransactionActualViewModel> all = await _serviceHelper.AllActualStock(model, clinicId);
            if (all == null) return null;
            try
            {
                // The path comes from the clinic, the user, a report name and the xlsx extension.
                // The same path is passed to the writer and then returned, so the caller receives
                // the file that was just saved.
                string filePath = _fileHelper.GetReportPath(clinicId, clinicUserId, "ActualStockDrugReport", "xlsx");
                ExportActualStockReportToExcel(all, filePath,lang);
                return filePath;
            }
            catch (Exception ex)
            {
                await LogError(ex, model);
                return null;
            }

        }
        /// <summary>
        /// Follows the same flow as ExportActualStockDrug for the transaction log. It prepares the
        /// model and queries outside the try block, then writes to a path from the file helper and
        /// returns that path, or null if writing throws.
        /// </summary>
        public async Task<string> ExportStockTransactionLog(StockTransactionReportSearchModel model,
            int clinicId, string clinicUserId, string lang)
        {
            // The log export fills or checks the store list and widens the dates, as
            // StockTransactionLogFun does.
            await FillStoresAndWholeDays(model, clinicUserId);
            List<StockTransactionLogViewModel> all = await _serviceHelper.AllTransactionLog(model, clinicId);
            try
            {
                string filePath = _fileHelper.GetReportPath(clinicId, clinicUserId, "ExportStockTransactionLogReport", "xlsx");
                ExportStockTransactionLogToExcel(all, filePath,lang);
                return filePath;
            }
            catch (Exception ex)
            {
                await LogError(ex, model);
                return null;
            }
        }

        #endregion
        /// <summary>
        /// Returns the balances as a SearchResponseViewModel whose Total equals the number of rows,
        /// typed as object. It settles the store list the same way FillStoresAndWholeDays does but
        /// leaves DateFrom and DateTo as given, and it passes the user id on to the helper as well.
        /// </summary>
        public async Task<object> StocksBalance(StockTransactionReportSearchModel model,
            int clinicId, string clinicUserId)
        {
            try
            {
                // A missing or empty list means every store the user can reach. A supplied list
                // must pass the check before the query uses it.
                if (model.ClinicStockList == null || model.ClinicStockList.Count == 0)
                { 
                    model.ClinicStockList = await GetClinicUserStocks(clinicUserId);
                }
                else
                {
                     await CheckClinicUserClinicStock(model.ClinicStockList, clinicUserId);
                }
                List<StocksBalanceViewModel> result = await _serviceHelper.StocksBalance(clinicId,clinicUserId, model.ClinicStockList);
                return new SearchResponseViewModel { Data = result, Total = result.Count, };
            }
            catch (Exception ex)
            {
                await LogError(ex, new { model });
                return null;
            }
        }
        /// <summary>
        /// Delegates to StockTransactionLogFun, which already prepares the model, catches and logs
        /// its own errors, and returns null on failure.
        /// </summary>
        public async Task<SearchResponseViewModel> StockTransactionLog(StockTransactionReportSearchModel model,
            int clinicId, string clinicUserId)
        {
            try
            {
                return await StockTransactionLogFun(model, clinicId,clinicUserId);

            }
            catch (Exception ex)
            {
                await LogError(ex, new { model });
                return null;
            }
        }
        /// <summary>
        /// Returns the helper's actual-stock search result for the prepared model, or null after
        /// logging if preparation or the query throws.
        /// </summary>
        public async Task<SearchResponseViewModel> ActualStockDrug(StockTransactionReportSearchModel model,
                           int clinicId, string clinicUserId)
        {
            try
            {

                await FillStoresAndWholeDays(model, clinicUserId);
                SearchResponseViewModel result = await _serviceHelper.ActualStock(model, clinicId);
                return result;
            }
            catch (Exception ex)
            {
                await LogError(ex, new { model });
                return null;
            }
        }
        /// <summary>
        /// Writes one sheet. The title goes in row 1, merged across five columns, the column labels
        /// go in row 2, and each item gets one row from row 3 down. With three items the data fills
        /// rows 3 to 5 and the filter range runs from A2 to E5.
        /// </summary>
        public static void ExportActualStockReportToExcel(List<StockTransactionActualViewModel> data, string filePath,string lang)
        {

            using (var workbook = new XLWorkbook())
            {
                var worksheet = workbook.Worksheets.Add("data");
                // Only the exact value "ar" turns the sheet right to left. The title and labels
                // stay in Arabic for any other value.
                if (lang == "ar")
                {
                    worksheet.RightToLeft = true;
                }


                int rowIndex = 1;
                worksheet.Cell(rowIndex, 1).Value = "الرصيف الفعلي";
                worksheet.Range(rowIndex, 1, rowIndex, 5).Merge();
                var headerCell = worksheet.Cell(rowIndex, 1);
                headerCell.Style.Font.Bold = true;
                headerCell.Style.Font.FontSize = 24;
                headerCell.Style.Fill.BackgroundColor = XLColor.LightGreen;
                headerCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                // From here rowIndex points at the label row, and every later position is counted
                // from it.
                rowIndex++;

                // Header
                worksheet.Cell(rowIndex, 1).Value = "الكود";
                worksheet.Cell(rowIndex, 2).Value = "الدواء";
                worksheet.Cell(rowIndex, 3).Value = "الكمية";
                worksheet.Cell(rowIndex, 4).Value = "العدد بالوحدة";
                worksheet.Cell(rowIndex, 5).Value = "تاريخ انتهاء الصلاحية";
                // Apply bold style to header row
                var headerRow = worksheet.Range(rowIndex, 1, rowIndex, 5);
                headerRow.Style.Font.Bold = true;
                headerRow.Style.Fill.BackgroundColor = XLColor.LightGray;
                headerRow.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                headerRow.Style.Font.FontSize = 12;

                // Freezing up to rowIndex keeps both the title row and the label row in view while
                // scrolling.
                worksheet.SheetView.FreezeRows(rowIndex);

                // Only the label row, not the title, repeats at the top of each printed page.
                worksheet.PageSetup.SetRowsToRepeatAtTop($"{rowIndex}:{rowIndex}");
                // Arabic (Egypt) culture with Eastern Arabic digits
                CultureInfo culture = new CultureInfo("ar-EG");
                culture.NumberFormat.NativeDigits = new[] { "٠", "١", "٢", "٣", "٤", "٥", "٦", "٧", "٨", "٩" };
                culture.NumberFormat.DigitSubstitution = DigitShapes.NativeNational;
                // Data rows
                for (int i = 0; i < data.Count; i++)
                {
                    // With rowIndex at 2, item 0 lands in row 3 and item 9 in row 12.
                    int currentRow = i + rowIndex + 1;
                    var item = data[i];
                    // The format F0 prints the code with no decimal places and rounds any
                    // fraction. The text then passes through ArabicNumbers.ToArabicNumbers before
                    // it is stored in the cell.
                    worksheet.Cell(currentRow, 1).Value = ArabicNumbers.ToArabicNumbers(item.DrugCode.ToString("F0", culture));
                    worksheet.Cell(currentRow, 1).Style.NumberFormat.Format = "#,##0.00";
                    worksheet.Cell(currentRow, 2).Value = item.DrugName;
                    worksheet.Cell(currentRow, 3).Value = ArabicNumbers.ToArabicNumbers(item.Quantity.ToString("F0", culture));
                    worksheet.Cell(currentRow, 3).Style.NumberFormat.Format = "#,##0.00";
                    worksheet.Cell(currentRow, 4).Value = item.CountWithUnits;
                    // A missing expiration date gives an empty cell instead of an exception.
                    worksheet.Cell(currentRow, 5).Value = ArabicNumbers.ToArabicNumbers(item.ExpirationDate?.ToString("yyyy / MM / dd", culture) ?? "");
                }


                // Optional Formatting: Center align and adjust column width
                worksheet.Columns(1, 5).AdjustToContents();
                // Column widths are fitted first. Then each data row is centered across all five
                // columns and its height is refitted. The title and label rows are left out of
                // this loop and keep the alignment set above.
                for (int i = 0; i < data.Count; i++)
                {
                    int currentRow = i + rowIndex + 1;
                    for (int columnIndex = 1; columnIndex <= 5; columnIndex++)
                    {
                        worksheet.Cell(currentRow, columnIndex).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    }

                    worksheet.Row(currentRow).AdjustToContents();
                }

                // Apply autofilter from header to last data row
                var headerStart = worksheet.Cell(rowIndex, 1);
                // The end cell sits on the last data row. With no items it falls on the label row,
                // so the filter covers only the labels.
                var headerEnd = worksheet.Cell(rowIndex + data.Count, 5);
                var filterRange = worksheet.Range(headerStart, headerEnd);
                filterRange.SetAutoFilter();


                // &P and &N are Excel header codes for the current page number and the total page
                // count.
                worksheet.PageSetup.Header.Right.AddText($"Page &P of &N");
                // The left header shows the export date, read from the server clock when the file
                // is built and formatted with the same culture as the data.
                worksheet.PageSetup.Header.Left.AddText($"{DateTime.Now.ToString("yyyy / MM / dd", culture)}");
                // Saving inside the using block writes the file before the workbook is disposed.
                workbook.SaveAs(filePath);
            }
        }
        /// <summary>
        /// Uses the same layout as the actual-stock sheet, spread over eight columns filled from
        /// Type, DrugCode, DrugName, ExpirationDate, Quantity, UnitName, TransactionDate and
        /// StockName, in that order.
        /// </summary>
        public static void ExportStockTransactionLogToExcel(List<StockTransactionLogViewModel> data, string filePath,string lang)
        {
            using (var workbook = new XLWorkbook())
            {
                var worksheet = workbook.Worksheets.Add("data");
                if (lang == "ar")
                {
                    worksheet.RightToLeft = true;
                }

                int rowIndex = 1;
                // The title is merged across all eight columns, matching the width of the label
                // row below it.
                worksheet.Cell(rowIndex, 1).Value = "حركة الصنف";
                worksheet.Range(rowIndex, 1, rowIndex, 8).Merge();
                var headerCell = worksheet.Cell(rowIndex, 1);
                headerCell.Style.Font.Bold = true;
                headerCell.Style.Font.FontSize = 24;
                headerCell.Style.Fill.BackgroundColor = XLColor.LightGreen;
                headerCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                rowIndex++;
                worksheet.Cell(rowIndex, 1).Value = "النوع";
                worksheet.Cell(rowIndex, 2).Value = "كود الدواء";
                worksheet.Cell(rowIndex, 3).Value = "الدواء";
                worksheet.Cell(rowIndex, 4).Value = "تاريخ انتهاء الصلاحية";
                worksheet.Cell(rowIndex, 5).Value = "الكمية";
                worksheet.Cell(rowIndex, 6).Value = "الوحدة";
                worksheet.Cell(rowIndex, 7).Value = "تاريخ الحركة";
                worksheet.Cell(rowIndex, 8).Value = "المخزن";

                // Apply bold style to header row
                var headerRow = worksheet.Range(rowIndex, 1, rowIndex,8);
                headerRow.Style.Font.Bold = true;
                headerRow.Style.Fill.BackgroundColor = XLColor.LightGray;
                headerRow.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                headerRow.Style.Font.FontSize = 12;

                worksheet.SheetView.FreezeRows(rowIndex);

                worksheet.PageSetup.SetRowsToRepeatAtTop($"{rowIndex}:{rowIndex}");

                // Arabic (Egypt) culture with Eastern Arabic digits
                CultureInfo culture = new CultureInfo("ar-EG");
                culture.NumberFormat.NativeDigits = new[] { "٠", "١", "٢", "٣", "٤", "٥", "٦", "٧", "٨", "٩" };
                culture.NumberFormat.DigitSubstitution = DigitShapes.NativeNational;
                // Data rows
                for (int i = 0; i < data.Count; i++)
                {
                    int currentRow = i + rowIndex + 1;
                    var item = data[i];
                    // The enum value is turned into its Arabic label. Values that are not mapped
                    // leave the cell blank.
                    worksheet.Cell(currentRow, 1).Value = GetStockTransactionLogType(item.Type);
                    worksheet.Cell(currentRow, 2).Value = ArabicNumbers.ToArabicNumbers(item.DrugCode.ToString("F0", culture));
                    worksheet.Cell(currentRow, 2).Style.NumberFormat.Format = "#,##0.00";
                    worksheet.Cell(currentRow, 3).Value = item.DrugName;
                    worksheet.Cell(currentRow, 4).Value = ArabicNumbers.ToArabicNumbers(item.ExpirationDate?.ToString("yyyy / MM / dd", culture) ?? "");
                    worksheet.Cell(currentRow, 5).Value = ArabicNumbers.ToArabicNumbers(item.Quantity.ToString("F0", culture));
                    worksheet.Cell(currentRow, 5).Style.NumberFormat.Format = "#,##0.00";
                    worksheet.Cell(currentRow, 6).Value = item.UnitName;
                    // Unlike ExpirationDate, TransactionDate is formatted without a null check.
                    worksheet.Cell(currentRow, 7).Value = ArabicNumbers.ToArabicNumbers(item.TransactionDate.ToString("yyyy / MM / dd", culture)??"");
                    worksheet.Cell(currentRow, 8).Value = item.StockName;
                }


                // Optional Formatting: Center align and adjust column width
                worksheet.Columns(1, 8).AdjustToContents();
                // Runs the same alignment and row-height pass as the actual-stock export, over
                // eight columns.
                for (int i = 0; i < data.Count; i++)
                {
                    int currentRow = i + rowIndex + 1;
                    for (int columnIndex = 1; columnIndex <= 8; columnIndex++)
                    {
                        worksheet.Cell(currentRow, columnIndex).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    }

                    worksheet.Row(currentRow).AdjustToContents();
                }

                // Apply autofilter from header to last data row
                var headerStart = worksheet.Cell(rowIndex, 1);
                // The filter spans from the label row to the last data row in column 8. With nine
                // items that is A2:H11.
                var headerEnd = worksheet.Cell(rowIndex + data.Count, 8);
                var filterRange = worksheet.Range(headerStart, headerEnd);
                filterRange.SetAutoFilter();
               
                worksheet.PageSetup.Header.Right.AddText($"Page &P of &N");
                worksheet.PageSetup.Header.Left.AddText($"{DateTime.Now.ToString("yyyy / MM / dd", culture)}");
                workbook.SaveAs(filePath);
            }
        }
        /// <summary>
        /// Maps each log type to the label shown in the type column. Any value not listed,
        /// including a number outside the enum, returns an empty string.
        /// </summary>
        public static string GetStockTransactionLogType(StockTransactionLogTypeEnum type)
        {
            return type switch
            {
                StockTransactionLogTypeEnum.StockTransfer => "تحويل مخزن",
                StockTransactionLogTypeEnum.Action => "إجراء",
                StockTransactionLogTypeEnum.InputStock => "وارد مخزن",
                StockTransactionLogTypeEnum.PurchaseBill => "فاتورة مشتريات",
                StockTransactionLogTypeEnum.OutputStock => "صادر مخزن",
                StockTransactionLogTypeEnum.TransferFromStock => "تحويل من مخزن",
                StockTransactionLogTypeEnum.TransferToStock => "تحويل الى مخزن",
                StockTransactionLogTypeEnum.SalesBill => "فاتورة مبيعات",
                StockTransactionLogTypeEnum.SalesReturnBill => "مرتجع فاتورة مبيعات",
                StockTransactionLogTypeEnum.PurchaseReturnBill => "مرتجع فاتورة مشتريات",
                StockTransactionLogTypeEnum.TransferFromExternalStock => "تحويل من مخزن خارجي",
                StockTransactionLogTypeEnum.TransferToExternalStock => "تحويل الى مخزن خارجي",
                _ => "",
            };
        }
        /// <summary>
        /// Prepares a stock search. An empty store list is replaced by the user's accessible
        /// stores; a supplied list must first pass the access check, so the search never widens
        /// beyond the user's stores. The range is widened to whole days so records on the end date
        /// are included: a DateTo of 2024-05-10 10:00 becomes 23:59:59 that day.
        /// </summary>
        async Task FillStoresAndWholeDays(StockTransactionReportSearchModel model, string clinicUserId)
        {
            if (model.ClinicStockList == null || model.ClinicStockList.Count == 0)
            {
                model.ClinicStockList = await GetClinicUserStocks(clinicUserId);
            }
            else
            {
                await CheckClinicUserClinicStock(model.ClinicStockList, clinicUserId);
            }
            // Because the model is changed in place, calling this twice on the same model gives
            // the same result: dates already at 00:00:00 and 23:59:59 stay there, and a filled
            // store list is only checked again.
            model.DateFrom = DateTimeHelper.ChangeTime(model.DateFrom, 0, 0, 0, 0);
            model.DateTo = DateTimeHelper.ChangeTime(model.DateTo, 23, 59, 59, 0);
        }

        /// <summary>
        /// Prepares the model and runs the log query. An error in either step is logged with the
        /// model and returns null, so StockTransactionLog normally receives either a result or null
        /// rather than an exception.
        /// </summary>
        async Task<SearchResponseViewModel> StockTransactionLogFun(StockTransactionReportSearchModel model,
                            int clinicId, string clinicUserId)
        {
            try
            {
                await FillStoresAndWholeDays(model, clinicUserId);
                SearchResponseViewModel result = await _serviceHelper.TransactionLog(model, clinicId);
                return result;
            }
            catch (Exception ex)
            {
                await LogError(ex, new { model });
                return null;
            }
        }
    }
}
