/*
 * Builds the filtered sales bill query for a clinic, fills derived report fields, credits package
 * usage to operation rows and writes report rows to an Excel workbook with ClosedXML. The report
 * helpers change SalesBillReportModel lists in place. ExportReportToExcel reads PaymentStatus,
 * ClinicNet and LineNet, which FillReportRowMetadata sets. NormalizeSalesBillCompanyAsync fills
 * missing receipt company ids from patient transactions and contracts. CalculateItemTotal keeps an
 * item's discount amount and percentage in step before pricing it.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using ClinicModel;
using ClinicModel.StockTransactionSection.Sales;
using HealthyPlusCommonHelper;
using HealthyPlusCore.Enums;
using HealthyPlusCore.Helpers;
using HealthyPlusCore.Models;
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.PatientSection.PatientPackageSection;
using HealthyPlusModel.StockTransactionSection.Sales;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ClinicService.StockTransactionSection.Sales
{
  public partial class SalesBillService : BaseBusinessService<SalesBill, SalesBillViewModel>, ISalesBillService
  {
    /// <summary>
    /// Changes each report row in place: line nets, the bill net, the payment fields, then a Type
    /// label joined from the distinct receipt kinds. A bill with no classified receipts gets a
    /// single space rather than an empty string.
    /// </summary>
    private static void FillReportRowMetadata(List<SalesBillReportModel> data)
    {
      foreach (var item in data)
      {
        foreach (var line in item.Items)
        {
          line.LineNet = line.LineSales - line.LineCost;
        }

        item.ClinicNet = item.TotalSales - item.TotalCost;

        FinalizeReportPaymentFields(item);

        List<string> typeList = [];
        // Each receipt is classified by the first non-null link in the order package, patient
        // transaction, company transaction. A receipt carrying both a package id and a patient
        // transaction id therefore counts only as a package receipt, and a receipt with none of
        // the three adds nothing.
        foreach (var r in item.SalesBillReceiptList)
        {
          if (r.PatientMoneyPackageId != null)
          {
            typeList.Add("باقة");
          }
          else if (r.PatientMoneyTransactionId != null)
          {
            typeList.Add("عادى");
          }
          else if (r.CompanyMoneyTransactionId != null)
          {
            typeList.Add("شركة");
          }
        }
        item.Type = typeList.Distinct().Any() ? string.Join(" - ", typeList.Distinct()) : " ";
      }
    }

    /// <summary>
    /// A paid bill is shown as settled: its overdue amount is zeroed and TotalPaid is raised to
    /// TotalSales if lower. An unpaid bill's overdue amount is sales minus paid, clamped at zero.
    /// For example, sales 150 and paid 100 give 50 with the overdue status text; sales 100 and paid
    /// 120 give 0 and the paid status.
    /// </summary>
    private static void FinalizeReportPaymentFields(SalesBillReportModel item)
    {
      if (item.IsPaid)
      {
        item.OverDueReceivables = 0f;
        // Raising TotalPaid here also changes the paid total that the Excel footer sums.
        if (item.TotalPaid < item.TotalSales)
        {
          item.TotalPaid = item.TotalSales;
        }
      }
      else
      {
        item.OverDueReceivables = Math.Max(0f, item.TotalSales - item.TotalPaid);
      }
      item.PaymentStatus = (item.IsPaid || item.OverDueReceivables <= 0f)
        ? "تم الدفع"
        : ("المستحقات المتأخرة : " + item.OverDueReceivables.ToString("0.##"));
    }

    /// <summary>
    /// Blank Type becomes the package label alone. Otherwise the label is appended after " - " only
    /// when an ordinal search finds it missing.
    /// </summary>
    private static void AppendPackageType(SalesBillReportModel row)
    {
      if (string.IsNullOrWhiteSpace(row.Type))
      {
        row.Type = "باقة";
      }
      else if (!row.Type.Contains("باقة", System.StringComparison.Ordinal))
      {
        row.Type = row.Type + " - باقة";
      }
    }

    /// <summary>
    /// Credits package usage to rows that have zero cost and a positive operation-with-package
    /// quantity. It loads the clinic's package payment transactions linked to those bills, then the
    /// operations of the packages involved. For each transaction it adds uses to the matching row's
    /// OperationPackageCreditAmount.
    /// </summary>
    private async Task ApplyOperationPackageCredits(List<SalesBillReportModel> rows, int clinicId)
    {
      var operationRows = rows.Where(r => r.TotalCost == 0f && r.OperationWithPackageQuantity > 0).ToList();
      if (operationRows.Count == 0)
      {
        return;
      }

      // Ids are cast to int? so that Contains compares against the nullable SalesBillId column.
      var billIds = operationRows.Select(r => (int?)r.Id).ToList();
      var operationTransactions = await db.PatientMoneyTransactions
        .Where(t => t.ClinicId == clinicId && t.SalesBillId != null && billIds.Contains(t.SalesBillId)
          && t.PatientMoneyPackageId != null && t.TransactionType == TransactionType.Payment)
        .Include(t => t.PatientMoneyPackage)
        .ToListAsync();

      var packageIds = operationTransactions
        .Where(t => t.PatientMoneyPackageId != null)
        .Select(t => (int?)t.PatientMoneyPackageId)
        .Distinct()
        .ToList();
      // Only OperationId is used later, as a membership test for which package operations count.
      // The RemainingUses summed below comes from the package's own loaded operations, not from
      // this list.
      var remainingUses = await db.PatientMoneyPackageOperation
        .Where(o => o.ClinicId == clinicId && packageIds.Contains(o.PatientMoneyPackageId))
        .Select(o => new { o.OperationId, o.RemainingUses })
        .ToListAsync();

      foreach (var t in operationTransactions)
      {
        // A transaction is matched to a row by Code. When several rows share the code, the one
        // released closest in time to the transaction date wins, and a transaction with no
        // matching row is skipped.
        var row = operationRows
          .Where(r => r.Code == t.Code)
          .OrderBy(r => Math.Abs((r.ReleaseDate - t.TransactionDate).TotalSeconds))
          .FirstOrDefault();
        if (row == null)
        {
          continue;
        }

        decimal paidUses = 0;
        // Uses are the sum of RemainingUses over the package's operations that have a positive id
        // and appear in the loaded list, so operations with 3 and 2 remaining give 5. When the
        // package or its operations are not loaded, or none match, the transaction Count is used
        // instead.
        var operations = t.PatientMoneyPackage?.Operations?
          .Where(o => o.OperationId > 0 && remainingUses.Any(r => r.OperationId == o.OperationId))
          .ToList() ?? new List<PatientMoneyPackageOperation>();
        if (operations.Count > 0)
        {
          paidUses = operations.Sum(o => o.RemainingUses);
        }
        else
        {
          paidUses = (decimal)t.Count;
        }

        // Zero or negative uses leave the row untouched.
        if (paidUses <= 0)
        {
          continue;
        }

        row.OperationPackageCreditAmount += paidUses;
        // The row's Type gains the package label once for each transaction credited to it.
        row.Type = string.IsNullOrWhiteSpace(row.Type) ? "باقة" : row.Type + " - باقة";
      }
    }

    /// <summary>
    /// Returns the filtered bill query without executing it. The stock list is defaulted or checked
    /// against the user's stocks, and the date bounds are moved to 00:00:00 and 23:59:59 so whole
    /// days are covered.
    /// </summary>
    private async Task<IQueryable<SalesBill>> BuildSearchQuery(SalesBillSearchModel model, int clinicId, string clinicUserId)
    {
      // A missing or empty stock list means all of the user's stocks. A supplied list goes through
      // CheckClinicUserClinicStock first.
      if (model.ClinicStockList == null || model.ClinicStockList.Count == 0) { model.ClinicStockList = await GetClinicUserStocks(clinicUserId); }
      else { await CheckClinicUserClinicStock(model.ClinicStockList, clinicUserId); }

      model.ReleaseDateFrom = DateTimeHelper.ChangeTime(model.ReleaseDateFrom, 0, 0, 0, 0);
      model.ReleaseDateTo = DateTimeHelper.ChangeTime(model.ReleaseDateTo, 23, 59, 59, 0);

      // Each filter is skipped when its model value is null, or empty for Notes. Notes match
      // ignoring spaces and case, so "Follow Up" matches "followup". Results are ordered by Code
      // descending and are not tracked, so edits to loaded entities are not saved through this
      // context.
      var query = db.SalesBills
        .Include(s => s.Patient)
        .Include(s => s.Doctor)
        .Include(s => s.ClinicBranch)
        .Include(s => s.ClinicStock)
        .Include(s => s.ReturnedSalesBill)
          .ThenInclude(r => r.ReturnedSalesBillItem)
            .ThenInclude(ri => ri.SalesBillItem)
        .Include(s => s.SalesBillReceipt)
        .Include(s => s.SalesBillItem)
          .ThenInclude(i => i.Drug)
        .Include(s => s.SalesBillItem)
          .ThenInclude(i => i.DrugUnit)
            .ThenInclude(u => u.Unit)
        .Include(s => s.SalesBillItem)
          .ThenInclude(i => i.ReturnedSalesBillItem)
        .Include(s => s.SalesBillConsumable)
        .Where(s => s.ClinicId == clinicId &&
                   (string.IsNullOrEmpty(model.Notes) || s.Notes.Replace(" ", "").ToLower() == model.Notes.Replace(" ", "").ToLower()) &&
                   (model.ClinicStockList == null || model.ClinicStockList.Contains(s.ClinicStockId)) &&
                   (model.PatientId == null || s.PatientId == model.PatientId) &&
                   (model.DoctorId == null || s.DoctorId == model.DoctorId) &&
                   (model.Code == null || s.Code == model.Code) &&
                   (model.ReleaseDateFrom == null || s.ReleaseDate >= model.ReleaseDateFrom) &&
                   (model.ReleaseDateTo == null || s.ReleaseDate <= model.ReleaseDateTo))
        .OrderByDescending(s => s.Code)
        .AsNoTracking();

      return query;
    }

    /// <summary>
    /// Writes one sheet with a merged title row and a header row. Each bill then gets a summary row
    /// followed by its item detail rows, and a totals footer follows when there is data. The sheet
    /// is set right-to-left only when lang is "ar", and the file is saved to filePath.
    /// </summary>
    public static void ExportReportToExcel(List<SalesBillReportModel> data, string filePath, string lang)
    {
      using var workbook = new ClosedXML.Excel.XLWorkbook();
      var worksheet = workbook.Worksheets.Add("data");
      if (lang == "ar") { worksheet.RightToLeft = true; }

      // عنوان التقرير
      int row = 1;
      worksheet.Cell(row, 1).Value = "تقرير سجل فواتير البيع";
      worksheet.Range(row, 1, row, 13).Merge();
      var titleCell = worksheet.Cell(row, 1);
      titleCell.Style.Font.Bold = true;
      titleCell.Style.Font.FontSize = 24;
      titleCell.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.LightGreen;
      titleCell.Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Center;

      // هيدر الجدول الرئيسي
      row++;
      worksheet.Cell(row, 1).Value = "النوع";
      worksheet.Cell(row, 2).Value = "حالة الدفع";
      worksheet.Cell(row, 3).Value = "صافي المركز";
      worksheet.Cell(row, 4).Value = "إجمالي التكلفة";
      worksheet.Cell(row, 5).Value = "إجمالي البيع";
      worksheet.Cell(row, 6).Value = "المدفوع";
      worksheet.Cell(row, 7).Value = "المخزن";
      worksheet.Cell(row, 8).Value = "اسم الطبيب";
      worksheet.Cell(row, 9).Value = "كود المريض";
      worksheet.Cell(row, 10).Value = "اسم المريض";
      worksheet.Cell(row, 11).Value = "ملاحظات";
      worksheet.Cell(row, 12).Value = "التاريخ";
      worksheet.Cell(row, 13).Value = "الكود";

      var header = worksheet.Range(row, 1, row, 13);
      header.Style.Font.Bold = true;
      header.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.LightGray;
      header.Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Center;
      header.Style.Font.FontSize = 12;

      // Freezing and repeating row 2 keeps the header visible while scrolling and on every printed
      // page.
      worksheet.SheetView.FreezeRows(row);
      worksheet.PageSetup.SetRowsToRepeatAtTop($"{row}:{row}");

      // Summary row per bill followed by one detail row per item line.
      int dataRow = row;
      foreach (var item in data)
      {
        dataRow++;
        WriteBillSummaryRow(worksheet, dataRow, item);
        foreach (var line in item.Items)
        {
          dataRow++;
          WriteBillDetailRow(worksheet, dataRow, line);
        }
      }

      // إجماليات في الصف الأخير
      if (data.Count > 0)
      {
        // The footer sums bill-level totals only, so detail rows are not counted twice. For
        // example, bills with sales 100 and 50 give 150 in column 5.
        dataRow++;
        int footerRow = dataRow;
        worksheet.Cell(footerRow, 4).Value = data.Sum(x => x.TotalCost);
        worksheet.Cell(footerRow, 5).Value = data.Sum(x => x.TotalSales);
        worksheet.Cell(footerRow, 3).Value = data.Sum(x => x.ClinicNet);
        worksheet.Cell(footerRow, 6).Value = data.Sum(x => x.TotalPaid);
        worksheet.Cell(footerRow, 12).Value = "الإجمالي";

        worksheet.Range(footerRow, 1, footerRow, 13).Style.Font.Bold = true;
        worksheet.Range(footerRow, 3, footerRow, 6).Style.NumberFormat.Format = "#,##0.00";
      }

      worksheet.Columns(1, 13).AdjustToContents();
      // The auto-filter spans from the header to the last written row. It is skipped when nothing
      // was written below the header.
      if (dataRow > row)
      {
        worksheet.Range(row, 1, dataRow, 13).SetAutoFilter();
      }
      worksheet.PageSetup.Header.Right.AddText("Page &P of &N");
      // The page header date comes from the local clock at export time.
      worksheet.PageSetup.Header.Left.AddText(DateTime.Now.ToString("yyyy/MM/dd"));

      workbook.SaveAs(filePath);
    }

    /// <summary>
    /// Column 2 is white text on dark green when the bill is paid or has nothing overdue, and dark
    /// red otherwise. This is the same test that chooses the payment status text.
    /// </summary>
    private static void WriteBillSummaryRow(ClosedXML.Excel.IXLWorksheet worksheet, int row, SalesBillReportModel item)
    {
      worksheet.Cell(row, 1).Value = item.Type;
      worksheet.Cell(row, 2).Value = item.PaymentStatus;
      var paymentCell = worksheet.Cell(row, 2);
      paymentCell.Style.Font.FontColor = ClosedXML.Excel.XLColor.White;
      paymentCell.Style.Fill.BackgroundColor = (item.IsPaid || item.OverDueReceivables <= 0)
        ? ClosedXML.Excel.XLColor.DarkGreen
        : ClosedXML.Excel.XLColor.DarkRed;
      worksheet.Cell(row, 3).Value = item.ClinicNet;
      worksheet.Cell(row, 4).Value = item.TotalCost;
      worksheet.Cell(row, 5).Value = item.TotalSales;
      worksheet.Cell(row, 6).Value = item.TotalPaid;
      worksheet.Cell(row, 7).Value = item.StockName;
      worksheet.Cell(row, 8).Value = item.DoctorName;
      worksheet.Cell(row, 9).Value = item.PatientCode;
      worksheet.Cell(row, 10).Value = item.PatientName;
      worksheet.Cell(row, 11).Value = item.Notes;
      // The date is written as a formatted string, so Excel holds it as text rather than as a date
      // value.
      worksheet.Cell(row, 12).Value = item.ReleaseDate.ToString("yyyy/MM/dd");
      worksheet.Cell(row, 13).Value = item.Code;

      worksheet.Range(row, 1, row, 13).Style.Font.Bold = true;
      worksheet.Range(row, 1, row, 13).Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.LightBlue;
      for (int c = 3; c <= 6; c++)
      {
        worksheet.Cell(row, c).Style.NumberFormat.Format = "#,##0.00";
      }
    }

    /// <summary>
    /// Detail rows leave columns 2, 6 to 8, 12 and 13 empty. Column 9, headed as the patient code,
    /// holds the net count, and column 10 holds the drug name.
    /// </summary>
    private static void WriteBillDetailRow(ClosedXML.Excel.IXLWorksheet worksheet, int row, SalesBillItemLineReportModel line)
    {
      worksheet.Cell(row, 1).Value = "↳";
      worksheet.Cell(row, 3).Value = line.LineNet;
      worksheet.Cell(row, 4).Value = line.LineCost;
      worksheet.Cell(row, 5).Value = line.LineSales;
      worksheet.Cell(row, 9).Value = line.NetCount;
      worksheet.Cell(row, 10).Value = line.DrugName;
      worksheet.Cell(row, 11).Value = $"{line.UnitName} | سعر: {line.ItemPrice} | خصم: {line.ItemDiscount}";

      worksheet.Range(row, 1, row, 13).Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.WhiteSmoke;
      for (int c = 3; c <= 5; c++)
      {
        worksheet.Cell(row, c).Style.NumberFormat.Format = "#,##0.00";
      }
      worksheet.Cell(row, 9).Style.NumberFormat.Format = "#,##0.##";
    }

    /// <summary>
    /// Fills CompanyId on receipts that lack one. It first uses the linked patient transaction's
    /// CompanyId, and otherwise its contract patient id, trying PatientContractDetail and then
    /// PatientContract within the clinic. Receipts that already have a company, have no patient
    /// transaction, or find no company are left unchanged. Each receipt can cost up to three
    /// queries.
    /// </summary>
    private async Task NormalizeSalesBillCompanyAsync(SalesBill bill, int clinicId)
    {
      // A null receipt collection is treated as empty.
      foreach (var receipt in bill.SalesBillReceipt ?? [])
      {
        if (receipt.CompanyId.GetValueOrDefault() > 0)
        {
          continue;
        }

        var patientTransactionId = receipt.PatientMoneyTransactionId;
        if (!patientTransactionId.HasValue || patientTransactionId.Value <= 0)
        {
          continue;
        }

        var transaction = await db.PatientMoneyTransactions
          .AsNoTracking()
          .Where(t => t.PatientMoneyTransactionId == patientTransactionId.Value)
          .Select(t => new { t.CompanyContractPatientId, t.CompanyId })
          .FirstOrDefaultAsync();
        if (transaction?.CompanyId is > 0)
        {
          receipt.CompanyId = transaction.CompanyId.Value;
          continue;
        }

        var contractPatientId = transaction?.CompanyContractPatientId;
        if (!contractPatientId.HasValue || contractPatientId.Value <= 0)
        {
          continue;
        }

        var companyId = await db.PatientContractDetail
          .AsNoTracking()
          .Where(d => d.ClinicId == clinicId && d.PatientContractId == contractPatientId.Value && d.CompanyId > 0)
          .Select(d => (int?)d.CompanyId)
          .FirstOrDefaultAsync();
        if (!companyId.HasValue || companyId.Value <= 0)
        {
          companyId = await db.PatientContract
            .AsNoTracking()
            .Where(c => c.ClinicId == clinicId && c.PatientContractId == contractPatientId.Value && c.CompanyId > 0)
            .Select(c => (int?)c.CompanyId)
            .FirstOrDefaultAsync();
        }

        if (companyId.HasValue && companyId.Value > 0)
        {
          receipt.CompanyId = companyId.Value;
        }
      }
    }

    /// <summary>
    /// Reconciles the discount fields in place, then returns count times the net unit price. With
    /// IsPercentage set, the amount is derived from the percentage: price 200 at 10% gives 20, and
    /// count 3 gives 540. Otherwise the percentage is derived from the amount, or set to 0 when the
    /// price is not positive, which avoids dividing by zero.
    /// </summary>
    private static float CalculateItemTotal(SalesBillItemViewModel item)
    {
      if (item.IsPercentage) { item.ItemDiscount = item.ItemDiscountPercentage * item.ItemPrice / 100; }
      else if (item.ItemPrice > 0) { item.ItemDiscountPercentage = (item.ItemDiscount * 100) / item.ItemPrice; }
      else { item.ItemDiscountPercentage = 0; }
      return item.Count * (float)(item.ItemPrice - item.ItemDiscount);
    }
  }
}
