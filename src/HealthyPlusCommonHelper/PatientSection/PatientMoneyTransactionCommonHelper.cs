using Chronicle.Services;
using HealthyPlusCore.Models;
using HealthyPlusCore.Models.PatientSection;
using HealthyPlusModel;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace HealthyPlusCommonHelper.PatientSection
{
    public class PatientMoneyTransactionCommonHelper : BaseCommonHelper, IPatientMoneyTransactionCommonHelper
    {
        public PatientMoneyTransactionCommonHelper(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor)
            : base(db, externalLogService, errorLogger, httpContextAccessor)
        {
        }

        public async Task<SearchResponseViewModel> Search(PatientMoneyTransactionSearchModel model, int clinicId, bool hasMain)
        {
            // Without hasMain a patient must be chosen. Otherwise an empty page is returned rather
            // than every transaction of the clinic.
            if (!hasMain && model.PatientId == null)
            {
                return new SearchResponseViewModel { Total = 0, Data = new List<object>() };
            }
            // Ties on TransactionDate are broken by id, so paging stays stable.
            var query = db.PatientMoneyTransactions
                .Where(s => s.ClinicId == clinicId
                            && (model.PatientId == null || s.PatientId == model.PatientId)
                            && (model.ClinicBranchId == null || s.ClinicBranchId == model.ClinicBranchId)
                            && (model.Code == null || s.Code == model.Code)
                            && (model.DateFrom == null || s.TransactionDate >= model.DateFrom)
                            && (model.DateTo == null || s.TransactionDate <= model.DateTo))
                .AsNoTracking()
                .OrderByDescending(s => s.TransactionDate).ThenByDescending(s => s.PatientMoneyTransactionId);

            return new SearchResponseViewModel
            {
                Total = await query.CountAsync(),
                Data = await query.Skip(model.Skip).Take(model.Take).Select(s => new
                {
                    s.PatientMoneyTransactionId,
                    s.Code,
                    s.TransactionDate,
                    s.PatientId,
                    Patient = s.Patient.FullName,
                    s.ClinicBranchId,
                    s.PayCash,
                    s.PayVisa,
                    s.Refund,
                    s.CashLockerId,
                    s.VisaLockerId,
                    s.RefundLockerId,
                    s.CashClinicMoneyTransactionId,
                    s.VisaClinicMoneyTransactionId,
                    s.RefundClinicMoneyTransactionId,
                    s.PatientVisaTypeId,
                    s.Notes,
                }).ToListAsync(),
            };
        }
    }
}
