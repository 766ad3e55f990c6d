/*
 * Builds printable documents and spreadsheet exports for operation records of one clinic. The
 * label, ticket and receipt methods each load a record with its related data, scoped to the
 * clinic, and flatten it into a view model. They pass that model to a document class that writes a
 * PDF to a path from the file helper, and return that path. The export method runs the shared
 * search query, maps each record to a report row and hands the rows to the static Excel writer.
 * Every method except the payment lookup catches all exceptions, logs them with the input and
 * returns null, so callers must treat null as failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using AutoMapper;
using HealthyPlusCommonHelper;
using HealthyPlusModel;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using ClinicModel.OperationRecordSection;
using HealthyPlusModel.OperationRecordSection;
using HealthyPlusCore.Models.ClinicSection.ClinicConfig;
using QuestPDF.Infrastructure;
using QuestPDF.Fluent;
using ClinicService.ReportDocuments;
using HealthyPlusModel.MedicalStaffSection;
using ClinicModel.PatientSection;
using HealthyPlusCommonHelper.HealthyPlusFile.Services;
using System.Globalization;
using ClosedXML.Excel;

namespace ClinicService.OperationRecordSection;

public partial class OperationRecordService : BaseBusinessService<OperationRecord, OperationRecordViewModel>, IOperationRecordService
{
    /// <summary>
    /// Produces the label PDF for one record; a missing record and any later error both end in a
    /// logged error and a null result.
    /// </summary>
    public async Task<string> PrintOperationRecordLabel(int id, int clinicId, string clinicUserId)
    {
        try
        {
            // Filtering on both the record id and the clinic id means a record that belongs to
            // another clinic is treated exactly like a missing one.
            var data = await db.OperationRecords.Include(s => s.Operation).Include(s => s.Doctor).Include(s => s.Patient).Include(s => s.Clinic).Include(s => s.OperationRecordReceipt).FirstOrDefaultAsync(s => s.OperationRecordId == id && s.ClinicId == clinicId);
            if (data == null) throw new Exception("Operation Record Not Found");
            var finalData = new OperationRecordLabelModel()
            {
                PatientName = data.Patient.FullName,
                DoctorName = data.Doctor.Name,
                OperationName = data.Operation.Name,
                OperationDate = data.OperationDate.ToString("dd MMMM yyyy", new System.Globalization.CultureInfo("ar-EG")),
                ClinicName = data.Clinic.Name,
                ClinicPhone = data.Clinic.Mobile,
            };

            finalData.TotalPaid = (decimal)data.OperationRecordReceipt.Sum(s => s.Paid);
            // The cost is the line total after discount, e.g. Count 3 at Cost 200 with Discount 50
            // gives 3 × 200 − 50 = 550.
            finalData.Cost = (decimal)(data.Count * data.Cost - data.Discount);
            finalData.ClinicLogoBase64 = data.Clinic.Logo;


            var path = _fileHelper.GetReportPath(clinicId, clinicUserId, "PrintOperationRecordLabel", "pdf");
            new OperationRecordLabelDocument(finalData).GeneratePdf(path);
            return path;
        }
        catch (Exception ex)
        {
            await LogError(ex, id);
            return null;
        }
    }
    /// <summary>
    /// Produces the ticket PDF, which shows the operation's category name rather than the operation
    /// name.
    /// </summary>
    public async Task<string> PrintOperationRecordTicket(int id, int clinicId, string clinicUserId)
    {
        try
        {
            var data = await db.OperationRecords
                .Include(s => s.Operation).ThenInclude(s => s.OperationCategory).Include(s => s.Doctor).Include(s => s.Patient).Include(s => s.Clinic)
                .Include(s => s.OperationRecordReceipt)
                .FirstOrDefaultAsync(s => s.OperationRecordId == id && s.ClinicId == clinicId);
            if (data == null) throw new Exception("Operation Record Not Found");
            var finalData = new OperationRecordTicketModel()
            {
                PatientName = data.Patient.FullName,
                DoctorName = data.Doctor.Name,
                OperationName = data.Operation?.OperationCategory?.Name ?? string.Empty,
                OperationDate = data.OperationDate.ToString("yyyy-MM-dd") ?? "",
                ClinicName = data.Clinic.Name,
                ClinicLogoBase64 = data.Clinic.Logo,
            };
            var path = _fileHelper.GetReportPath(clinicId, clinicUserId, "PrintOperationRecordLabel", "pdf");
            new OperationRecordTicketDocument(finalData).GeneratePdf(path);
            return path;
        }
        catch (Exception ex)
        {
            await LogError(ex, id);
            return null;
        }
    }
    /// <summary>
    /// Produces a receipt PDF that covers either this one record or, when the clinic's config asks
    /// for it, all of the patient's records on the same day.
    /// </summary>
    public async Task<string> PrintOperationRecordReceipt(int id, int clinicId, string clinicUserId)
    {
        try
        {
            OperationRecord data;
            List<OperationRecord> finalData = [];
            // The clinic's operation-record settings are read first because the daily-receipt flag
            // decides how many records go on the receipt.
            var config = await ClinicConfig<OperationRecordConfig>(clinicId, HealthyPlusCore.Enums.ClinicConfigTypeEnum.OperationRecords);
            data = await db.OperationRecords.Include(s => s.Operation).Include(s => s.Doctor).Include(s => s.Patient).Include(s => s.Clinic)
              .Include(s => s.OperationRecordReceipt)
              .FirstOrDefaultAsync(s => s.OperationRecordId == id && s.ClinicId == clinicId)
              ?? throw new Exception("Operation Record Not Found");

            finalData = [data];
            if (config.PrintUserDailyReceipts)
            {
                // Collects every record of the same patient in this clinic whose operation date
                // falls on the same calendar day; time of day is ignored.
                var userData = await db.OperationRecords.Include(s => s.Operation).Include(s => s.Doctor).Include(s => s.Patient).Include(s => s.Clinic)
                                       .Include(s => s.OperationRecordReceipt)
                                       .Where(s => s.ClinicId == clinicId && s.PatientId == data.PatientId && s.OperationDate.Date == data.OperationDate.Date)
                                       .ToListAsync();
                if (userData != null && userData.Count > 0)
                {
                    foreach (var d in userData)
                    {
                        // Each entity's Cost is overwritten with its line total, e.g. 2 × 100 − 20
                        // = 180, so the Sum of Cost further down adds up line totals rather than
                        // unit prices.
                        d.Cost = d.Count * d.Cost - d.Discount;
                        d.Discount = d.Discount;
                    }
                    // The requested record is joined with the day's records and repeated entries
                    // are removed, so the requested record is not listed twice.
                    finalData = [.. finalData.Concat(userData).Distinct()];
                }
            }
            else
            {
                // One record is totalled as the daily receipt totals each of its records.
                data.Cost = data.Count * data.Cost - data.Discount;
            }
            if (finalData == null || finalData.Count == 0)
            {
                throw new Exception("No data found for the report.");
            }

            // The header fields always come from the requested record, even when the receipt lists
            // several records.
            var finalDataModel = new OperationRecordReceiptModel()
            {
                ClinicName = data.Clinic.Name,
                ClinicLogoBase64 = data.Clinic.Logo,
                PatientName = data.Patient.FullName,
                DoctorName = data.Doctor.Name,
                OperationDate = data.OperationDate.ToString("dd MMMM yyyy", new System.Globalization.CultureInfo("ar-EG")),
            };
            // Records with no receipt collection add 0 to the paid total; otherwise every payment
            // on every listed record is added.
            finalDataModel.Paid = finalData.Sum(d =>
           d.OperationRecordReceipt == null ? 0 : d.OperationRecordReceipt.Sum(s => s.Paid));
            // Total is the sum of the line totals written into Cost above, and Discount sums the
            // discounts of the same records.
            finalDataModel.Total = finalData.Sum(d => d.Cost);
            finalDataModel.Discount = finalData.Sum(d => d.Discount);
            var path = _fileHelper.GetReportPath(clinicId, clinicUserId, "PrintOperationRecordReceipt", "pdf");
            new OperationRecordReceiptDocument(finalDataModel, finalData).GeneratePdf(path);
            return path;
        }
        catch (Exception ex)
        {
            await LogError(ex, id);
            return null;
        }
    }

    /// <summary>
    /// Returns the receipts of one record that were created by the given user in the given clinic;
    /// receipts created by other users are left out.
    /// </summary>
    public async Task<object> GetPaymentsOfOperationRecord(int operationRecordId, int clinicId, string clinicUserId)
    {
        object d = await base.db.OperationRecordReceipts.Where((OperationRecordReceipt s) => s.OperationRecordId == operationRecordId && s.ClinicId == clinicId && s.CreatedId == clinicUserId).ToListAsync();
        if (d == null)
        {
            throw new Exception("No Data Found");
        }

        return d;
    }

    /// <summary>
    /// Exports the records matched by the search model to an xlsx file and returns its path, or
    /// null after logging any failure.
    /// </summary>
    public async Task<string> ExportOperationRecordReport(OperationRecordSearchModel model, int clinicId, string clinicUserId, string lang)
    {
        try
        {
            // The search helper asynchronously returns a query, which is awaited and then run with
            // ToListAsync.
            var records = await (await _searchHelper.GenerateQurey(model, clinicId, clinicUserId)).ToListAsync();
            var rows = records.Select(op => new OperationRecordReportModel
            {
                Type = op.PatientBundleConsuming != null || op.PatientBundleItemTransferConsuming != null ? "عرض"
                    : op.OperationRecordReceipt.Any(r => r.PatientMoneyPackageId != null) ? "مدفوع مقدماً" : "عادى",
                PaymentStatus = op.IsPaid ? "مدفوع" : "غير مدفوع",
                IsPaid = op.IsPaid,
                ClinicTotal = op.FinalTotal - op.DoctorCost - op.OperationRecordConsumable.Sum(c => c.Price),
                DoctorCost = op.DoctorCost,
                TotalConsumable = op.OperationRecordConsumable.Sum(c => c.Price),
                OperationRecordDrugsString = string.Join(" - ", op.OperationRecordDrug.Select(d => $"{d.Drug?.Name} {d.Count} {d.DrugUnit?.Unit?.Name}")),
                OperationName = op.Operation?.Name,
                PlusesOut = op.DeviceLaser.Sum(l => l.PlusesOut),
                OperationCategoryName = op.Operation?.OperationCategory?.Name,
                TotalPaid = op.OperationRecordReceipt.Sum(r => r.Paid),
                DoctorName = op.Doctor?.Name,
                PatientCode = op.Patient?.Code,
                PatientName = op.Patient?.FullName,
                PatientPhone = op.Patient?.Mobile,
                OperationDate = op.OperationDate,
                OperationTime = op.OperationTime
            }).ToList();
            var path = _fileHelper.GetReportPath(clinicId, clinicUserId, "OperationRecordReport", "xlsx");
            ExportReportToExcel(rows, path, lang);
            return path;
        }
        catch (Exception ex)
        {
            await LogError(ex, model);
            return null;
        }
    }

    /// <summary>
    /// Writes a title row, a header row and one row per record into a single sheet and saves it to
    /// the given path; the lang value only changes sheet direction.
    /// </summary>
    public static void ExportReportToExcel(List<OperationRecordReportModel> data, string filePath, string lang)
    {
        var isArabic = lang == "ar";
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("data");
        if (isArabic)
        {
            sheet.RightToLeft = true;
        }

        // Title
        var rowIndex = 1;
        sheet.Cell(rowIndex, 1).Value = "البحث والإستعلام في الإجراءات";
        // The title spans the same 15 columns as the header row below it.
        sheet.Range(rowIndex, 1, rowIndex, 15).Merge();
        var titleCell = sheet.Cell(rowIndex, 1);
        titleCell.Style.Font.Bold = true;
        titleCell.Style.Font.FontSize = 24;
        titleCell.Style.Fill.BackgroundColor = XLColor.LightGreen;
        titleCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        // Headers
        rowIndex = 2;
        {
            sheet.Cell(rowIndex, 1).Value = "النوع";
            sheet.Cell(rowIndex, 2).Value = "حالة الدفع";
            sheet.Cell(rowIndex, 3).Value = "صافي مركز";
            sheet.Cell(rowIndex, 4).Value = "مستحقات الطبيب";
            sheet.Cell(rowIndex, 5).Value = "المستهلكات";
            sheet.Cell(rowIndex, 6).Value = "سحب المخزن";
            sheet.Cell(rowIndex, 7).Value = "الإجراء";
            sheet.Cell(rowIndex, 8).Value = "عدد النبضات";
            sheet.Cell(rowIndex, 9).Value = "تصنيف الاجراء";
            sheet.Cell(rowIndex, 10).Value = "الإجمالي";
            sheet.Cell(rowIndex, 11).Value = "اسم الطبيب";
            sheet.Cell(rowIndex, 12).Value = "كود المريض";
            sheet.Cell(rowIndex, 13).Value = "اسم المريض";
            sheet.Cell(rowIndex, 14).Value = "الهاتف";
            sheet.Cell(rowIndex, 15).Value = "التاريخ";
        }

        // Style header row
        var headerRange = sheet.Range(rowIndex, 1, rowIndex, 15);
        headerRange.Style.Font.Bold = true;
        headerRange.Style.Fill.BackgroundColor = XLColor.LightGray;
        headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        headerRange.Style.Font.FontSize = 12;


        //freez header
        sheet.SheetView.FreezeRows(rowIndex);
        //repeat header on top
        sheet.PageSetup.SetRowsToRepeatAtTop($"{rowIndex}:{rowIndex}");

        for (int i = 0; i < data.Count; i++)
        {
            // Data starts on row 3, under the title and header, so record 0 goes to row 3 and
            // record 5 to row 8.
            var row = i + rowIndex + 1; // Adjust row index for title and header
            var d = data[i];
            {
                sheet.Cell(row, 1).Value = d.Type;
                var typeCell = sheet.Cell(row, 1);
                // A type that matches none of the three labels keeps the default font colour.
                switch (d.Type)
                {
                    case "عادى":
                        typeCell.Style.Font.FontColor = XLColor.Black;
                        break;
                    case "مدفوع مقدماً":
                        typeCell.Style.Font.FontColor = XLColor.Green;
                        break;
                    case "عرض":
                        typeCell.Style.Font.FontColor = XLColor.Red;
                        break;
                }
                sheet.Cell(row, 2).Value = d.PaymentStatus;
                var paymentStatusCell = sheet.Cell(row, 2);
                paymentStatusCell.Style.Font.FontColor = XLColor.White;
                // The fill colour follows the IsPaid flag itself, not the status text in the cell.
                paymentStatusCell.Style.Fill.BackgroundColor = d.IsPaid ? XLColor.DarkGreen : XLColor.DarkRed;

                sheet.Cell(row, 3).Value = d.ClinicTotal;
                sheet.Cell(row, 4).Value = d.DoctorCost;
                sheet.Cell(row, 5).Value = d.TotalConsumable;
                sheet.Cell(row, 6).Value = d.OperationRecordDrugsString;
                sheet.Cell(row, 7).Value = d.OperationName;
                sheet.Cell(row, 8).Value = d.PlusesOut;
                sheet.Cell(row, 9).Value = d.OperationCategoryName;
                sheet.Cell(row, 10).Value = d.TotalPaid;
                sheet.Cell(row, 11).Value = d.DoctorName;
                sheet.Cell(row, 12).Value = d.PatientCode;
                sheet.Cell(row, 13).Value = d.PatientName;
                sheet.Cell(row, 14).Value = d.PatientPhone;
                // Combine operation date and time
                sheet.Cell(row, 15).Value = d.OperationDate.ToString("yyyy/MM/dd") + " - " + d.OperationTime;
                // Money columns show thousands separators and two decimals, e.g. 1234.5 appears as
                // 1,234.50.
                sheet.Cell(row, 3).Style.NumberFormat.Format = "#,##0.00";
                sheet.Cell(row, 4).Style.NumberFormat.Format = "#,##0.00";
                sheet.Cell(row, 5).Style.NumberFormat.Format = "#,##0.00";
                sheet.Cell(row, 9).Style.NumberFormat.Format = "#,##0.00";
            }
        }

        // Set columns auto width 
        sheet.Columns(1, 14).AdjustToContents();
        // Set rows auto height
        for (int i = 0; i < data.Count; i++)
        {
            // Every cell of a data row is centred before the row height is fitted to its contents.
            var row = i + rowIndex + 1; // Adjust row index for title and header
            for (int j = 1; j <= 15; j++)
            {
                sheet.Cell(row, j).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            }
            sheet.Row(row).AdjustToContents();
        }

        // Set filter for the data range
        sheet.Range(rowIndex, 1, rowIndex + data.Count, 14).SetAutoFilter();

        // add header with page number and date
        sheet.PageSetup.Header.Right.AddText($"Page &P of &N");
        // The date is taken from the server's local clock when the file is written, not from the
        // records.
        sheet.PageSetup.Header.Left.AddText(DateTime.Now.ToString("yyyy/MM/dd"));

        // Save the workbook
        workbook.SaveAs(filePath);
    }
}
