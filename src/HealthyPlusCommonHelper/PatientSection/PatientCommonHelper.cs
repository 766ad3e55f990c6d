/*
 * Answers patient lookups for one clinic: a filtered, paged patient list, a money summary of one
 * patient's treatments and bills, and a random temporary password. The summary first checks that
 * the patient belongs to the clinic, then loads treatment records. Only the account view also
 * loads the sales bills, and the totals are added up in memory.
 */
using System.Security.Cryptography;
using Chronicle.Services;
using HealthyPlusCore.Enums;
using HealthyPlusCore.Models;
using HealthyPlusCore.Models.PatientSection;
using HealthyPlusModel;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace HealthyPlusCommonHelper.PatientSection
{
    public class PatientCommonHelper : BaseCommonHelper, IPatientCommonHelper
    {
        // No 0/O or 1/l/I, which read alike on paper.
        private const string PasswordChars = "abcdefghijkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        public PatientCommonHelper(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor)
            : base(db, externalLogService, errorLogger, httpContextAccessor)
        {
        }

        public async Task<SearchResponseViewModel> Search(PatientSearchModel model, int clinicId)
        {
            // The name is matched against the stored SearchName column after passing through
            // SearchName; an empty result applies no name filter.
            var name = SearchName(model.Name);
            // One mobile value matches part of either of the patient's two numbers, while the
            // identity card number must match in full. The highest ids come first.
            var query = db.Patients
                .Where(s => s.ClinicId == clinicId
                            && (name == "" || (s.SearchName != null && s.SearchName.Contains(name)))
                            && (model.Code == null || s.Code == model.Code)
                            && (string.IsNullOrEmpty(model.Mobile) || (s.Mobile != null && s.Mobile.Contains(model.Mobile))
                                || (s.Mobile2 != null && s.Mobile2.Contains(model.Mobile)))
                            && (string.IsNullOrEmpty(model.IdentityCardNumber) || s.IdentityCardNumber == model.IdentityCardNumber)
                            && (model.CompanyId == null || s.CompanyId == model.CompanyId)
                            && (model.PatientClassificationId == null || s.PatientClassificationId == model.PatientClassificationId)
                            && (model.GenderId == null || s.GenderId == model.GenderId))
                .AsNoTracking()
                .OrderByDescending(s => s.PatientId);

            return new SearchResponseViewModel
            {
                Total = await query.CountAsync(),
                Data = await query.Skip(model.Skip).Take(model.Take).Select(s => new
                {
                    s.PatientId,
                    s.Code,
                    s.FullName,
                    s.Mobile,
                    s.Mobile2,
                    s.Email,
                    s.IdentityCardNumber,
                    s.GenderId,
                    s.Birthdate,
                    s.CompanyId,
                    s.PatientClassificationId,
                }).ToListAsync(),
            };
        }

        public async Task<object?> PatientSummary(PatientSummarySearchModel model, int clinicId)
        {
            // Returning null before any sums lets the caller tell a patient outside the clinic
            // from a patient with nothing recorded, who still gets zero totals.
            if (!await db.Patients.AnyAsync(p => p.PatientId == model.PatientId && p.ClinicId == clinicId))
            {
                return null;
            }

            // Treatments are loaded for both views, each with its receipts summed. FinalTotal 300
            // with receipts 100 and 50 gives Paid 150 and Remaining 150.
            var sessions = await db.OperationRecords
                .Where(o => o.ClinicId == clinicId && o.PatientId == model.PatientId)
                .OrderByDescending(o => o.OperationDate)
                .Select(o => new
                {
                    o.OperationRecordId,
                    o.Code,
                    o.OperationDate,
                    Operation = o.Operation.Name,
                    o.Count,
                    Total = o.FinalTotal,
                    Paid = o.OperationRecordReceipt.Sum(r => r.Paid),
                    Remaining = o.FinalTotal - o.OperationRecordReceipt.Sum(r => r.Paid),
                })
                .ToListAsync();

            // Any Type other than Session gets the account overview below.
            if (model.Type == PatientSummaryTypeEnum.Session)
            {
                return new
                {
                    model.PatientId,
                    Sessions = sessions,
                    Total = sessions.Sum(s => s.Total),
                    Paid = sessions.Sum(s => s.Paid),
                    Remaining = sessions.Sum(s => s.Remaining),
                };
            }

            // A bill counts at its total less its discount: 200 with discount 20 counts as 180.
            var bills = await db.SalesBills
                .Where(b => b.ClinicId == clinicId && b.PatientId == model.PatientId)
                .Select(b => new { Total = b.Total - b.Discount, Paid = b.SalesBillReceipt.Sum(r => r.Paid) })
                .ToListAsync();

            var operationTotal = sessions.Sum(s => s.Total);
            var operationPaid = sessions.Sum(s => s.Paid);
            var salesBillTotal = bills.Sum(b => b.Total);
            var salesBillPaid = bills.Sum(b => b.Paid);
            // Treatments of 500 with 300 paid and bills of 180 with 100 paid give Total 680, Paid
            // 400 and Remaining 280. LastSessionDate is null without treatments, because Max on an
            // empty list throws.
            return new
            {
                model.PatientId,
                SessionCount = sessions.Count,
                LastSessionDate = sessions.Count == 0 ? (DateTime?)null : sessions.Max(s => s.OperationDate),
                OperationTotal = operationTotal,
                OperationPaid = operationPaid,
                SalesBillCount = bills.Count,
                SalesBillTotal = salesBillTotal,
                SalesBillPaid = salesBillPaid,
                Total = operationTotal + salesBillTotal,
                Paid = operationPaid + salesBillPaid,
                Remaining = operationTotal + salesBillTotal - operationPaid - salesBillPaid,
            };
        }

        public string GenerateTempPassword(int length)
        {
            // Each character is drawn from PasswordChars by the cryptographic random generator.
            // Length 0 gives an empty string, and a negative length throws
            // ArgumentOutOfRangeException.
            return RandomNumberGenerator.GetString(PasswordChars, length);
        }
    }
}
