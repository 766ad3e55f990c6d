/*
 * Builds the sales-bill reports: a paged search, grand totals, an Excel export, a PDF receipt and
 * the drug lines of one bill. The three search methods share one path: BuildSearchQuery filters
 * the bills, ProjectReportRows turns each bill into a row whose sales and cost are net of returned
 * quantities, and then FillReportRowMetadata and ApplyOperationPackageCredits adjust the loaded
 * rows in memory. Both in-memory steps need a materialized list, so they always follow
 * ToListAsync. Every public method except GetReportItemLines logs an exception through LogError
 * and returns null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using HealthyPlusModel;
using HealthyPlusModel.StockTransactionSection.Sales;
using ClinicModel.StockTransactionSection.Sales;
using Microsoft.EntityFrameworkCore;
using HealthyPlusModel.DrugSection;
using HealthyPlusCore.Models;
using HealthyPlusModel.MedicalStaffSection;
using HealthyPlusModel.PatientSection;
using ClinicService.ReportDocuments;
using QuestPDF.Fluent;
using HealthyPlusCommonHelper.HealthyPlusFile.Services;
using System.Linq.Expressions;

namespace ClinicService.StockTransactionSection.Sales
{
    public partial class SalesBillService : BaseBusinessService<SalesBill, SalesBillViewModel>, ISalesBillService
    {
        /// <summary>
        /// Paging runs in the database. For example, Skip 20 and Take 10 load rows 21 to 30, while
        /// Total counts every matching row with a second query on the same unpaged projection.
        /// </summary>
        public async Task<SearchResponseViewModel> SearchRecordReport(SalesBillSearchModel model, int clinicId, string clinicUserId)
        {
            try
            {
                // Passes includeReportFields as true so that each row also carries its drug lines
                // and receipts.
                var projectedQuery = ProjectReportRows(await BuildSearchQuery(model, clinicId, clinicUserId), includeReportFields: true);
                var data = await projectedQuery.Skip(model.Skip).Take(model.Take).ToListAsync();
                // Only the loaded page gets the metadata and package credits. The counted total is
                // not touched by these steps.
                FillReportRowMetadata(data);
                await ApplyOperationPackageCredits(data, clinicId);

                return new SearchResponseViewModel
                {
                    Total = await projectedQuery.CountAsync(),
                    Data = data
                };
            }
            catch (Exception ex)
            {
                await LogError(ex, model);
                // Callers get null, not an exception, and must check for it.
                return null;
            }
        }

        /// <summary>
        /// Sums all matching rows with no paging. The projection never assigns ClinicNet or
        /// OverDueReceivables, so those two sums are read only after the in-memory steps have run.
        /// </summary>
        public async Task<SalesBillRecordReportTotalModel> SearchRecordReportTotal(SalesBillSearchModel model, int clinicId, string clinicUserId)
        {
            try
            {
                // With includeReportFields false, each row's Items and SalesBillReceiptList come
                // back empty. Only the numeric columns feed the totals.
                var report = await ProjectReportRows(await BuildSearchQuery(model, clinicId, clinicUserId), includeReportFields: false).ToListAsync();
                FillReportRowMetadata(report);
                await ApplyOperationPackageCredits(report, clinicId);
                return new SalesBillRecordReportTotalModel
                {
                    TotalSales = report.Sum(x => x.TotalSales),
                    TotalCost = report.Sum(x => x.TotalCost),
                    CenterNet = report.Sum(x => x.ClinicNet),
                    TotalPaid = report.Sum(x => x.TotalPaid),
                    OverdueReceivables = report.Sum(x => x.OverDueReceivables)
                };
            }
            catch (Exception ex)
            {
                await LogError(ex, model);
                return null;
            }
        }

        /// <summary>
        /// Exports the whole unpaged result to an xlsx file at the path that fileHelper gives, and
        /// returns that path.
        /// </summary>
        public async Task<string> ExportSalesBillReport(SalesBillSearchModel model, int clinicId, string clinicUserId, string lang)
        {
            try
            {
                var data = await ProjectReportRows(await BuildSearchQuery(model, clinicId, clinicUserId), includeReportFields: true).ToListAsync();
                FillReportRowMetadata(data);
                await ApplyOperationPackageCredits(data, clinicId);
                string path = fileHelper.GetReportPath(clinicId, clinicUserId, "SalesBillRecordReport", "xlsx");
                ExportReportToExcel(data, path, lang);
                return path;
            }
            catch (Exception ex)
            {
                await LogError(ex, model);
                return null;
            }
        }

        /// <summary>
        /// A bill that is missing or belongs to another clinic makes ReportHeaderData throw. The
        /// catch below logs that case and returns null, so no PDF is written.
        /// </summary>
        public async Task<string> ExportReceiptReport(int id, int clinicId, string clinicUserId)
        {
            try
            {
                var data = await ReportHeaderData(id, clinicId);
                var details = await ReportDetailsData(id, clinicId);
                var outputPath = fileHelper.GetReportPath(clinicId, clinicUserId, "SalesBillReport", "pdf");

                // QuestPDF lays out the document from the header and the remaining lines, then
                // writes it to outputPath.
                new SalesBillReceiptDocument(data, details)
                    .GeneratePdf(outputPath);
                return outputPath;
            }
            catch (Exception ex)
            {
                await LogError(ex, id);
                return null;
            }
        }

        /// <summary>
        /// There is no try block here, so database errors reach the caller. Lines whose whole
        /// quantity was returned have a NetCount of 0 and are dropped.
        /// </summary>
        public async Task<List<SalesBillItemLineReportModel>> GetReportItemLines(int id, int clinicId, string clinicUserId)
        {
            var lines = await db.SalesBillItems
                .Where(i => i.SalesBillId == id && i.ClinicId == clinicId)
                .Select(ReportLine)
                .Where(l => l.NetCount > 0)
                .ToListAsync();
            // LineNet is worked out in memory after loading. For example, a count of 5 with 2
            // returned, a price of 10, a discount of 1 and a cost of 4 gives a NetCount of 3,
            // LineSales of 27, LineCost of 12 and LineNet of 15.
            lines.ForEach(l => l.LineNet = l.LineSales - l.LineCost);
            return lines;
        }

        /// <summary>
        /// A bill line net of its returns: sales at the discounted price, cost at the unit's cost.
        /// </summary>
        private static readonly Expression<Func<SalesBillItem, SalesBillItemLineReportModel>> ReportLine = i => new SalesBillItemLineReportModel
        {
            DrugName = i.Drug.Name,
            UnitName = i.DrugUnit.Unit.Name,
            ItemPrice = i.ItemPrice,
            ItemDiscount = i.ItemDiscount,
            NetCount = i.Count - i.ReturnedSalesBillItem.Sum(r => r.Count),
            LineSales = (i.Count - i.ReturnedSalesBillItem.Sum(r => r.Count)) * (i.ItemPrice - i.ItemDiscount),
            LineCost = (i.Count - i.ReturnedSalesBillItem.Sum(r => r.Count)) * (float)(i.DrugUnit.Cost ?? 0)
        };

        /// <summary>
        /// One report row per bill, its sales and cost net of returns; the drug lines and the
        /// receipts only with includeReportFields, as the totals need neither.
        /// </summary>
        private IQueryable<SalesBillReportModel> ProjectReportRows(IQueryable<SalesBill> query, bool includeReportFields)
        {
            // includeReportFields is a constant inside the query. When it is false, Where filters
            // out every receipt and item, so both lists are empty rather than null. AsQueryable
            // lets the shared ReportLine expression be used inside the navigation. A missing unit
            // cost counts as 0.
            return query.Select(s => new SalesBillReportModel
            {
                Id = s.SalesBillId,
                Code = s.Code,
                ReleaseDate = s.ReleaseDate,
                PatientId = s.PatientId,
                PatientCode = s.Patient.Code,
                PatientName = s.Patient.FullName,
                DoctorId = s.DoctorId,
                DoctorName = s.Doctor == null ? null : s.Doctor.Name,
                StockName = s.ClinicStock.Name,
                Notes = s.Notes,
                IsPaid = s.IsPaid,
                TotalSales = s.SalesBillItem.Sum(i => (i.Count - i.ReturnedSalesBillItem.Sum(r => r.Count)) * (i.ItemPrice - i.ItemDiscount)),
                TotalCost = s.SalesBillItem.Sum(i => (i.Count - i.ReturnedSalesBillItem.Sum(r => r.Count)) * (float)(i.DrugUnit.Cost ?? 0)),
                TotalPaid = s.SalesBillReceipt.Sum(r => r.Paid),
                OperationWithPackageQuantity = s.SalesBillReceipt.Count(r => r.PatientMoneyPackageId != null),
                SalesBillReceiptList = s.SalesBillReceipt.Where(r => includeReportFields).Select(r => new SalesBillReceiptReportModel
                {
                    Paid = r.Paid,
                    PatientMoneyTransactionId = r.PatientMoneyTransactionId,
                    PatientMoneyPackageId = r.PatientMoneyPackageId,
                    CompanyMoneyTransactionId = r.CompanyMoneyTransactionId
                }).ToList(),
                Items = s.SalesBillItem.AsQueryable().Where(i => includeReportFields).Select(ReportLine).ToList()
            });
        }

        /// <summary>
        /// Throws a plain Exception when no bill matches both the id and the clinic. The receipts
        /// are loaded with the bill for the receipt header.
        /// </summary>
        private async Task<SalesBill> ReportHeaderData(int id, int clinicId)
        {
            return await db.SalesBills
                .Include(s => s.Patient)
                .Include(s => s.Doctor)
                .Include(s => s.Clinic)
                .Include(s => s.SalesBillReceipt)
                .FirstOrDefaultAsync(s => s.SalesBillId == id && s.ClinicId == clinicId)
                ?? throw new Exception("Sales bill Not Found");
        }

        /// <summary>
        /// Keeps a line if it has no returns, or if its returned total is below its count. For
        /// example, a count of 3 with 3 returned is left out, and a count of 3 with 1 returned
        /// appears with a Count of 2.
        /// </summary>
        private async Task<List<SalesBillDetailsReportModel>> ReportDetailsData(int id, int clinicId)
        {
            return await db.SalesBillItems
                .Include(s => s.Drug)
                .Include(s => s.DrugUnit)
                .ThenInclude(s => s.Unit)
                .Include(s => s.ReturnedSalesBillItem)
                .Where(s => s.SalesBillId == id && s.ClinicId == clinicId)
                .Where(s => s.ReturnedSalesBillItem.Sum(r => r.Count) < s.Count || s.ReturnedSalesBillItem.Count == 0)
                .Select(s => new SalesBillDetailsReportModel
                {
                    DrugCode = s.Drug.Code,
                    DrugName = s.Drug.Name,
                    DrugUnit = s.DrugUnit.Unit.Name,
                    Barcode = s.Drug.Barcode,
                    Count = s.Count - s.ReturnedSalesBillItem.Sum(r => r.Count),
                    ItemPrice = s.ItemPrice,
                    ItemDiscount = s.ItemDiscount,
                    Total = (s.Count - s.ReturnedSalesBillItem.Sum(r => r.Count)) * (s.ItemPrice - s.ItemDiscount)
                }).ToListAsync();
        }

    }
}
