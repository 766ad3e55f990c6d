/*
 * Answers stock-consumption searches and builds Excel exports of the same data for a clinic. Each
 * public entry point first settles which clinic branches the request covers. An empty or missing
 * branch list is filled with the caller's branches, and a supplied list is passed to
 * CheckClinicUserClinicBranch. The filtered request then goes to the stock-consumption common
 * helper for a search, a full row list, or a raw query. The export maps those rows to report
 * models, and ExportReportToExcel writes them to a workbook at a path obtained from the file
 * helper.
 */
using AutoMapper;
using HealthyPlusCommonHelper.HealthyPlusFile.Services;
using HealthyPlusCommonHelper.StockConsumptionSection;
using HealthyPlusCore.Models;
using HealthyPlusCore.Models.StockTransactionSection;
using HealthyPlusModel;
using ClinicModel.StockTransactionSection;
using Microsoft.AspNetCore.Http;
using HealthyPlusModel.OperationRecordSection;
using ClinicModel;
using Microsoft.EntityFrameworkCore;
using ClinicService.OperationSection;
using Chronicle.Services;
using ClosedXML.Excel;

namespace ClinicService.StockTransactionSection
{
    public class StockConsumptionService : BaseService, IStockConsumptionService
    {
        private IOperationCategoryService _operationCategoryService;
        private IStockConsumptionCommonHelper _stockConsumptionCommonHelper;
        private IFileHelper _fileHelper;
        /// <summary>
        /// The shared context, mapper and logging services go to BaseService; only the category
        /// service, the consumption helper and the file helper are kept here.
        /// </summary>
        public StockConsumptionService(
            HealthyPlusContext db, IExternalApiLoggingService externalLogService, IMapper mapper, IOperationCategoryService operationCategoryService, IStockConsumptionCommonHelper stockConsumptionCommonHelper, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor, IFileHelper fileHelper) : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
            _operationCategoryService = operationCategoryService;
            _stockConsumptionCommonHelper = stockConsumptionCommonHelper;
            _fileHelper = fileHelper;
        }
        /// <summary>
        /// Returns the helper's search result, or null when any step throws after the error is
        /// logged with the request model, so callers must treat null as failure.
        /// </summary>
        public async Task<SearchResponseViewModel> Search(StockConsumptionSearchModel model, int clinicId, string clinicUserId)
        {
            try
            {
                // The model is changed in place: an empty branch list is replaced by the user's
                // branches, so the caller's object carries them afterwards.
                if (model.ClinicBranchList == null || model.ClinicBranchList.Count == 0)
                {
                    model.ClinicBranchList = await GetClinicUserBranches(clinicUserId);
                }
                else await CheckClinicUserClinicBranch(model.ClinicBranchList, clinicUserId);
                // A null category list leaves the category filter alone; otherwise the list is
                // replaced by what GetAllChildren returns for it.
                if (model.OperationCategoryList != null)
                {
                    model.OperationCategoryList = await _operationCategoryService.GetAllChildren(model.OperationCategoryList);
                }
                return await _stockConsumptionCommonHelper.Search(model, clinicId);
            }
            catch (Exception ex)
            {
                await LogError(ex, model);
                return null;
            }
        }
        /// <summary>
        /// Returns the path of the written xlsx file, or null when any step fails; failures are
        /// logged with the request model.
        /// </summary>
        public async Task<string?> ExportStockConsumptioneReport(StockConsumptionSearchModel model, int clinicId, string clinicUserId, string lang)
        {
            try
            {
                if (model.ClinicBranchList == null || model.ClinicBranchList.Count == 0)
                {
                    model.ClinicBranchList = await GetClinicUserBranches(clinicUserId);
                }
                else await CheckClinicUserClinicBranch(model.ClinicBranchList, clinicUserId);
                if (model.OperationCategoryList != null)
                {
                    model.OperationCategoryList = await _operationCategoryService.GetAllChildren(model.OperationCategoryList);
                }
                var rows = await _stockConsumptionCommonHelper.GetAllRows(model, clinicId);
                // Sales-bill rows get a fixed operation label, chosen by whether lang is "ar",
                // instead of their operation name. Null company and doctor names become empty
                // strings before they are written to cells.
                var reportData = rows.Select(p => new StockConsumptioneReportModel
                {
                    Count = p.Count,
                    DrugName = p.DrugName,
                    DrugCompany = p.DrugCompany ?? string.Empty,
                    UnitName = p.UnitName,
                    PatientName = p.PatientName,
                    DoctorName = p.DoctorName ?? string.Empty,
                    OperationName = p.SourceType == StockConsumptionSourceType.SalesBill ? (lang == "ar" ? "فاتورة مبيعات" : "Sales bill") : p.OperationName,
                    OperationDate = p.OperationDate,
                    OperationTime = p.OperationTime,
                    CostInStore = p.CostInStore
                }).ToList();
                // The file is written to this path before the path is returned, so a returned path
                // points at a saved workbook.
                string path = _fileHelper.GetReportPath(clinicId, clinicUserId, "ExportStockConsumptioneReport", "xlsx");
                ExportReportToExcel(reportData, path, lang);
                return path;

            }
            catch (Exception ex)
            {
                await LogError(ex, model);
                return null;
            }
        }
        /// <summary>
        /// Resolves branches the same way but leaves OperationCategoryList as given and has no
        /// catch, so exceptions reach the caller.
        /// </summary>
        public async Task<IQueryable<OperationRecordDrug>> GenerateQuery(StockConsumptionSearchModel model, int clinicId, string clinicUserId)
        {
            if (model.ClinicBranchList == null || model.ClinicBranchList.Count == 0)
            {
                model.ClinicBranchList = await GetClinicUserBranches(clinicUserId);
            }
            else await CheckClinicUserClinicBranch(model.ClinicBranchList, clinicUserId);
            return _stockConsumptionCommonHelper.GenerateQuery(model, clinicId);
        }
        /// <summary>
        /// Row 1 holds a title merged over columns 1 to 7, row 2 holds headers, and data starts at
        /// row 3. For example, 5 items fill rows 3 to 7.
        /// </summary>
        public static void ExportReportToExcel(List<StockConsumptioneReportModel> data, string filePath, string lang)
        {
            using var workbook = new XLWorkbook();

            var worksheet = workbook.Worksheets.Add("data");
            // Only "ar" flips the sheet to right-to-left; the title and header texts are the same
            // for every language.
            if (lang == "ar")
            {
                worksheet.RightToLeft = true;
            }

            int row = 1;
            worksheet.Cell(row, 1).Value = "تقرير استخدام الأدوية";
            worksheet.Range(row, 1, row, 7).Merge();
            // After the merge, the range shows the top-left cell, so the title style is set on
            // Cell(1, 1).
            var mergedCell = worksheet.Cell(row, 1);
            mergedCell.Style.Font.Bold = true;
            mergedCell.Style.Font.FontSize = 24;
            mergedCell.Style.Fill.BackgroundColor = XLColor.LightGreen;
            mergedCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            row++;
            // Headers
            worksheet.Cell(row, 1).Value = "الكمية";
            worksheet.Cell(row, 2).Value = "شركات الدواء";
            worksheet.Cell(row, 3).Value = "اسم الدواء";
            worksheet.Cell(row, 4).Value = "اسم الطبيب";
            worksheet.Cell(row, 5).Value = "اسم المريض";
            worksheet.Cell(row, 6).Value = "الاجراء";
            worksheet.Cell(row, 7).Value = "التاريخ - الوقت";

            var headerRange = worksheet.Range(row, 1, row, 7);
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Fill.BackgroundColor = XLColor.LightGray;
            headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            headerRange.Style.Font.FontSize = 12;
            // With row equal to 2, the title and header rows stay visible while scrolling, and the
            // header row repeats on every printed page.
            worksheet.SheetView.FreezeRows(row);
            worksheet.PageSetup.SetRowsToRepeatAtTop($"{row}:{row}");
            // This culture formats the data dates and the page-header date.
            var culture = new System.Globalization.CultureInfo("ar-EG");
            culture.NumberFormat.NativeDigits = new[] { "٠", "١", "٢", "٣", "٤", "٥", "٦", "٧", "٨", "٩" };
            culture.NumberFormat.DigitSubstitution = System.Globalization.DigitShapes.NativeNational;

            // Data
            for (int i = 0; i < data.Count; i++)
            {
                // row is 2 here, so item i goes to row i + 3.
                int currentRow = i + row + 1;
                var p = data[i];
                worksheet.Cell(currentRow, 1).Value = p.Count;
                // Shows two decimals with thousands separators, e.g. 1234.5 shows as 1,234.50.
                worksheet.Cell(currentRow, 1).Style.NumberFormat.Format = "#,##0.00";
                worksheet.Cell(currentRow, 2).Value = p.DrugCompany;
                worksheet.Cell(currentRow, 3).Value = p.DrugName;
                worksheet.Cell(currentRow, 4).Value = p.DoctorName;
                worksheet.Cell(currentRow, 5).Value = p.PatientName;
                worksheet.Cell(currentRow, 6).Value = p.OperationName;
                // Date and time are joined into one string, so column 7 holds text, and filtering
                // or sorting it works on that text.
                worksheet.Cell(currentRow, 7).SetValue(p.OperationDate.ToString("yyyy / MM / dd", culture) + " - " + p.OperationTime);
            }
            // Widths are fitted only after every data cell is filled, so the fit measures the real
            // content.
            worksheet.Columns(1, 11).AdjustToContents();
            // A second pass centres columns 1 to 11 of each data row and fits the row heights.
            for (int i = 0; i < data.Count; i++)
            {
                int currentRow = i + row + 1;
                for (int col = 1; col <= 11; col++)
                {
                    worksheet.Cell(currentRow, col).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                }
                worksheet.Row(currentRow).AdjustToContents();
            }

            // The filter spans the header row through the last data row, row + data.Count; with no
            // data it covers only the header row.
            worksheet.Range(row, 1, row + data.Count, 7).SetAutoFilter();
            // &P and &N are Excel header codes for the current page number and the page count.
            worksheet.PageSetup.Header.Right.AddText("Page &P of &N");
            // The printed date comes from the server's local clock at export time.
            worksheet.PageSetup.Header.Left.AddText(DateTime.Now.ToString("yyyy / MM / dd", culture));

            workbook.SaveAs(filePath);
        }
    }
}
