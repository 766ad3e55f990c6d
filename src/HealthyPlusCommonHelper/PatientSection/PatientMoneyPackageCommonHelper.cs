/*
 * Lists a clinic's patient money packages with paging and works out how much of each is still
 * unspent. The balance is computed in the database per package. It draws on the package's own
 * receipts and returns, and on sales bill receipts and bundle payments that name the package.
 */
using Chronicle.Services;
using ClinicModel.PatientSection;
using HealthyPlusCore.Models;
using HealthyPlusModel;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace HealthyPlusCommonHelper.PatientSection
{
    public class PatientMoneyPackageCommonHelper : BaseCommonHelper, IPatientMoneyPackageCommonHelper
    {
        public PatientMoneyPackageCommonHelper(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor)
            : base(db, externalLogService, errorLogger, httpContextAccessor)
        {
        }

        public async Task<SearchResponseViewModel> Search(PatientMoneyPackageSearchModel model, int clinicId, bool hasAdminPermission)
        {
            // Each set filter narrows the list, and DateFrom and DateTo are inclusive on
            // TransactionDate. Ties on date fall back to the newest id, so pages stay in a fixed
            // order.
            var query = db.PatientMoneyPackages
                .Where(s => s.ClinicId == clinicId
                            && (model.PatientId == null || s.PatientId == model.PatientId)
                            && (model.ClinicBranchId == null || s.ClinicBranchId == model.ClinicBranchId)
                            && (model.Code == null || s.Code == model.Code)
                            && (model.IsConsumed == null || s.IsConsumed == model.IsConsumed)
                            && (model.DateFrom == null || s.TransactionDate >= model.DateFrom)
                            && (model.DateTo == null || s.TransactionDate <= model.DateTo))
                .AsNoTracking()
                .OrderByDescending(s => s.TransactionDate).ThenByDescending(s => s.PatientMoneyPackageId);

            // Total counts all matches before Skip and Take. Remaining is what went in less what
            // was drawn: cash 500, less operation receipts 200, sales bill receipts 50, bundle
            // payments 100 and returns 100, leaves 50. Returned is also shown on its own.
            return new SearchResponseViewModel
            {
                Total = await query.CountAsync(),
                Data = await query.Skip(model.Skip).Take(model.Take).Select(s => new
                {
                    s.PatientMoneyPackageId,
                    s.Code,
                    s.TransactionDate,
                    s.PatientId,
                    Patient = s.Patient.FullName,
                    s.ClinicBranchId,
                    s.PayCash,
                    s.PayVisa,
                    s.PayRedemption,
                    s.IsRedemption,
                    s.IsConsumed,
                    s.CashLockerId,
                    s.VisaLockerId,
                    s.CashClinicMoneyTransactionId,
                    s.VisaClinicMoneyTransactionId,
                    s.PatientVisaTypeId,
                    s.Notes,
                    CreatedId = hasAdminPermission ? s.CreatedId : null,
                    Returned = s.ReturnedPatientMoneyPackage.Sum(r => r.Money),
                    Remaining = s.PayCash + s.PayVisa + s.PayRedemption
                                - s.OperationRecordReceipt.Sum(r => r.Paid)
                                - db.SalesBillReceipts.Where(r => r.PatientMoneyPackageId == s.PatientMoneyPackageId).Sum(r => r.Paid)
                                - db.PatientBundlePatientPackages.Where(r => r.PatientMoneyPackageId == s.PatientMoneyPackageId).Sum(r => r.Paid)
                                - s.ReturnedPatientMoneyPackage.Sum(r => r.Money),
                }).ToListAsync(),
            };
        }
    }
}
