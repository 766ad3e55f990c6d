/*
 * Fills in payment on unpaid sales bill report rows using package money recorded against
 * operations for the same clinic, patient and date. Operation records in the rows' date span are
 * loaded in one query. Each patient, date and doctor group's credit is capped at the lesser of its
 * package-paid and consumables totals. Rows are then walked oldest first, each drawing what it can
 * from these pools, and credited rows go to AppendPackageType and FinalizeReportPaymentFields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ClinicModel.StockTransactionSection.Sales;
using HealthyPlusModel.StockTransactionSection.Sales;
using ClinicModel;
using HealthyPlusCommonHelper;

namespace ClinicService.StockTransactionSection.Sales {

    public partial class SalesBillService : BaseBusinessService<SalesBill, SalesBillViewModel>, ISalesBillService {

        public async Task GetDoneReceiptsForClinicReportAsync(int clinicId, List<SalesBillReportModel> rows) {
            // Only rows still owing are considered; rows flagged paid or already fully covered are
            // left as they are.
            var unpaid = rows.Where(r => !r.IsPaid && r.TotalSales > r.TotalPaid).ToList();
            if (unpaid.Count == 0) return;
            var patientIds = unpaid.Select(r => r.PatientId).Distinct().ToList();
            var minDate = unpaid.Min(r => r.ReleaseDate.Date);
            var maxDate = unpaid.Max(r => r.ReleaseDate.Date);
            // The upper bound is the day after maxDate and is exclusive, so operations at any time
            // on the last day are included.
            var groups = await db.OperationRecords.Where(op =>
                    op.ClinicId == clinicId &&
                    patientIds.Contains(op.PatientId) &&
                    op.OperationDate >= minDate &&
                    op.OperationDate < maxDate.AddDays(1)
                )
                .Select(op => new {
                    op.PatientId,
                    Date = op.OperationDate.Date,
                    op.DoctorId,
                    PackagePaid = op.OperationRecordReceipt.Where(r => r.PatientMoneyPackageId != null).Sum(r => r.Paid),
                    ConsumablesTotal = op.OperationRecordConsumable
                        .Sum(c => c.Price)
                })
                .AsNoTracking()
                .ToListAsync();
            // DoctorId is cast to int? so the key matches report.DoctorId. For example, package
            // paid 80 and consumables 50 for one patient, day and doctor give a cap of 50.
            var byPatientDoctorDate = groups
                .GroupBy(o => (o.PatientId, o.Date, (int?)o.DoctorId))
                .ToDictionary(g => g.Key, g => Math.Min(g.Sum(x => x.PackagePaid), g.Sum(x => x.ConsumablesTotal)));
            // Same cap for bills with no doctor, pooled over every doctor that patient saw that
            // day; bills with a doctor are also capped by and draw down this pool.
            var byPatientDate = groups
                .GroupBy(o => (o.PatientId, o.Date))
                .ToDictionary(g => g.Key, g => Math.Min(g.Sum(x => x.PackagePaid), g.Sum(x => x.ConsumablesTotal)));
            // These are copies, so the caps can be drawn down as bills take credit while the
            // computed caps stay unchanged.
            var remainingBySpecific = new Dictionary<(int PatientId, DateTime Date, int? DoctorId), float>(byPatientDoctorDate);
            var remainingByGeneral = new Dictionary<(int PatientId, DateTime Date), float>(byPatientDate);
            // Ordering by release date, then code, decides which bill gets limited credit first.
            foreach (var report in unpaid.OrderBy(r => r.ReleaseDate).ThenBy(r => r.Code)) {
                float available = 0f;
                if (report.DoctorId != null) {
                    var key = (report.PatientId, report.ReleaseDate.Date, report.DoctorId);
                    remainingBySpecific.TryGetValue(key, out available);
                    // A bill with a doctor is limited by both its own pool and the patient's day
                    // pool. A missing key yields 0, so the row is skipped.
                    remainingByGeneral.TryGetValue((report.PatientId, report.ReleaseDate.Date), out var pooled);
                    available = Math.Min(available, pooled);
                } else {
                    remainingByGeneral.TryGetValue((report.PatientId, report.ReleaseDate.Date), out available);
                }
                if (available <= 0) continue;
                float due = report.TotalSales - report.TotalPaid;
                if (due <= 0) continue;
                // For example, with due 30 and available 50, apply is 30, leaving 20 in the pools.
                var apply = Math.Min(due, available);
                report.TotalPaid += apply;
                if (report.DoctorId != null) {
                    var key = (report.PatientId, report.ReleaseDate.Date, report.DoctorId);
                    // Both pools shrink, so later bills for that patient and day cannot reuse the
                    // same credit.
                    remainingBySpecific[key] -= apply;
                    remainingByGeneral[(report.PatientId, report.ReleaseDate.Date)] -= apply;
                } else {
                    var key = (report.PatientId, report.ReleaseDate.Date);
                    // Here available is the pooled value read above, so this subtracts apply from
                    // it.
                    remainingByGeneral[key] = available - apply;
                }
                // Only rows that actually received credit reach these calls.
                AppendPackageType(report);
                FinalizeReportPaymentFields(report);
            }
        }
    }
}
