/*
 * Reads patient bundles for a paged list and for export rows, with paid and remaining money worked
 * out from payments and money-package shares. Both methods start from the same Filter query and
 * sort by newest purchase first, with the bundle id breaking ties. Search does its sums in the
 * database per bundle, while GetExportRows loads every match with its related rows and computes
 * per item in memory.
 */
using Chronicle.Services;
using HealthyPlusCore.Models;
using HealthyPlusCore.Models.PatientSection.PatientBundleSection;
using HealthyPlusModel;
using HealthyPlusModel.PatientSection.PatientBundleSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace HealthyPlusCommonHelper.PatientSection
{
    /// <summary>
    /// Patient bundles search and report rows. The branch list is already limited to the user's
    /// branches by the caller; the details of returns are shown only with canSeeSealedReturns.
    /// </summary>
    public class PatientBundleCommonHelper : BaseCommonHelper, IPatientBundleCommonHelper
    {
        public PatientBundleCommonHelper(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor)
            : base(db, externalLogService, errorLogger, httpContextAccessor)
        {
        }

        public async Task<SearchResponseViewModel> Search(PatientBundleSearchModel model, int clinicId, bool canSeeSealedReturns)
        {
            // The id tie-break keeps page order fixed when several bundles share a purchase date,
            // so Skip and Take neither repeat nor drop rows between pages.
            var query = Filter(model, clinicId).AsNoTracking()
                .OrderByDescending(s => s.PurchaseDate).ThenByDescending(s => s.PatientBundleId);

            // Paid adds cash and card payments to what money packages paid. Price 1000 with
            // payments 300+200 and package 100 gives TotalPaid 600 and Remaining 400. IsReturned
            // is filled in every row, but the return details only with canSeeSealedReturns.
            return new SearchResponseViewModel
            {
                Total = await query.CountAsync(),
                Data = await query.Skip(model.Skip).Take(model.Take).Select(s => new
                {
                    s.PatientBundleId,
                    s.Code,
                    s.PurchaseDate,
                    s.ExpirationDate,
                    s.PatientBundleStatus,
                    s.IsLock,
                    s.Notes,
                    s.TotalPrice,
                    s.BundleId,
                    Bundle = s.Bundle.Name,
                    s.ClinicBranchId,
                    ClinicBranch = s.ClinicBranch != null ? s.ClinicBranch.Name : null,
                    Patient = new { s.Patient.PatientId, s.Patient.FullName, s.Patient.Code },
                    TotalPaid = s.PatientBundlePayment.Sum(p => p.PayCash + p.PayVisa) + s.PatientBundlePatientPackage.Sum(p => p.Paid),
                    Remaining = s.TotalPrice - s.PatientBundlePayment.Sum(p => p.PayCash + p.PayVisa) - s.PatientBundlePatientPackage.Sum(p => p.Paid),
                    IsReturned = s.ReturnedPatientBundle.Any(),
                    Returned = canSeeSealedReturns
                        ? s.ReturnedPatientBundle.Select(r => new { r.ReturnedPatientBundleId, r.Code, r.TransactionDate, r.Money, r.PayCash, r.PayVisa, r.Notes }).ToList()
                        : null
                }).ToListAsync()
            };
        }

        /// <summary>
        /// One row per bundle item of every matching bundle, with the bundle's totals repeated on each.
        /// </summary>
        public async Task<List<PatientBundleExportRow>> GetExportRows(PatientBundleSearchModel model, int clinicId, bool canSeeSealedReturns)
        {
            // There is no paging here. Every match is loaded with its items, their operations,
            // payments, package shares, consumption, transfers and returns, since the loop below
            // reads all of them.
            var bundles = await Filter(model, clinicId)
                .Include(s => s.Patient)
                .Include(s => s.ClinicBranch)
                .Include(s => s.Bundle).ThenInclude(b => b.BundleItem).ThenInclude(i => i.Operation)
                .Include(s => s.PatientBundlePayment)
                .Include(s => s.PatientBundlePatientPackage)
                .Include(s => s.PatientBundleConsuming)
                .Include(s => s.PatientBundleItemTransfer)
                .Include(s => s.ReturnedPatientBundle)
                .AsNoTracking()
                .OrderByDescending(s => s.PurchaseDate).ThenByDescending(s => s.PatientBundleId)
                .ToListAsync();

            var rows = new List<PatientBundleExportRow>();
            foreach (var bundle in bundles)
            {
                double paid = bundle.PatientBundlePayment.Sum(p => p.PayCash + p.PayVisa) + bundle.PatientBundlePatientPackage.Sum(p => p.Paid);
                string status = bundle.PatientBundleStatus.ToString();
                // Without canSeeSealedReturns the status stays the plain enum name even for
                // returned bundles. With it, a bundle returned for 250 shows its status followed
                // by " (returned 250.00)".
                if (canSeeSealedReturns && bundle.ReturnedPatientBundle.Count > 0)
                {
                    status += $" (returned {bundle.ReturnedPatientBundle.Sum(r => r.Money):0.00})";
                }

                // Each item of the bought bundle makes one row that repeats the bundle's paid
                // total and status; a bundle with no items adds nothing to the export.
                foreach (var item in bundle.Bundle.BundleItem)
                {
                    double consuming = bundle.PatientBundleConsuming.Where(c => c.BundleItemId == item.BundleItemId).Sum(c => c.Consuming);
                    double transfer = bundle.PatientBundleItemTransfer.Where(t => t.BundleItemId == item.BundleItemId).Sum(t => t.TransferValue);
                    // The remaining count is what the item allowed less what was used and moved
                    // away. Count 10, consumed 3 and transferred 2 gives 5, and at price 50
                    // RemainingMoney is 250.
                    double remaining = item.Count - consuming - transfer;
                    rows.Add(new PatientBundleExportRow
                    {
                        Code = bundle.Code,
                        PatientName = bundle.Patient.FullName,
                        BundleName = bundle.Bundle.Name,
                        Status = status,
                        PurchaseDate = bundle.PurchaseDate,
                        ExpirationDate = bundle.ExpirationDate,
                        ClinicBranch = bundle.ClinicBranch?.Name,
                        TotalPrice = bundle.TotalPrice,
                        TotalPaid = paid,
                        OverdueReceivables = bundle.TotalPrice - paid,
                        OperationName = item.Operation.Name,
                        Count = item.Count,
                        Price = item.Price,
                        TotalConsuming = consuming,
                        TotalTransfer = transfer,
                        RemainingCount = remaining,
                        RemainingMoney = remaining * item.Price
                    });
                }
            }
            return rows;
        }

        /// <summary>
        /// A null value skips its filter, while an empty ClinicBranchList matches no bundle.
        /// FromDate and ToDate are both inclusive on PurchaseDate.
        /// </summary>
        private IQueryable<PatientBundle> Filter(PatientBundleSearchModel model, int clinicId)
        {
            return db.PatientBundles.Where(s => s.ClinicId == clinicId
                && (model.ClinicBranchList == null || model.ClinicBranchList.Contains(s.ClinicBranchId))
                && (model.PatientId == null || s.PatientId == model.PatientId)
                && (model.BundleId == null || s.BundleId == model.BundleId)
                && (model.Code == null || s.Code == model.Code)
                && (model.FromDate == null || s.PurchaseDate >= model.FromDate)
                && (model.ToDate == null || s.PurchaseDate <= model.ToDate));
        }
    }
}
