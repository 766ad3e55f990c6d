/*
 * Lists a clinic's active prescription drugs for lookup screens. GetAll returns every active drug
 * of the clinic ordered by Arabic name. Search narrows the same set by a trimmed text fragment
 * matched against the Arabic or English name and returns at most 50 rows. Both methods project
 * straight into view models inside the query, and neither uses clinicUserId. If the query throws,
 * they log the error and return null.
 */
using AutoMapper;
using Chronicle.Services;
using ClinicModel.OperationRecordSection;
using HealthyPlusModel;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace ClinicService.OperationRecordSection.Prescription
{
    public class PrescriptionDrugService : BaseBusinessService<HealthyPlusModel.OperationRecordSection.Prescription.PrescriptionDrug, PrescriptionDrugViewModel>, IPrescriptionDrugService
    {
        public PrescriptionDrugService(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IMapper mapper, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor) : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
        }

        /// <summary>
        /// Replaces the base list method with a query scoped to one clinic that skips inactive
        /// drugs. Rows are not tracked because the result is read-only.
        /// </summary>
        public override async Task<List<PrescriptionDrugViewModel>?> GetAll(int clinicId, string clinicUserId)
        {
            try
            {
                return await db.PrescriptionDrugs
                    .Where(x => x.ClinicId == clinicId && x.IsActive)
                    .OrderBy(x => x.NameAr)
                    .Select(x => new PrescriptionDrugViewModel
                    {
                        PrescriptionDrugId = x.PrescriptionDrugId,
                        Code = x.Code,
                        NameAr = x.NameAr,
                        NameEn = x.NameEn,
                        Form = x.Form,
                        Strength = x.Strength,
                        IsActive = x.IsActive,
                        Notes = x.Notes
                    })
                    .AsNoTracking()
                    .ToListAsync();
            }
            catch (Exception ex)
            {
                // Only clinicId is logged. Callers get null here, which lets them tell a failed
                // query apart from an empty clinic, where the result is an empty list.
                await LogError(ex, new { clinicId });
                return null;
            }
        }

        public async Task<List<PrescriptionDrugViewModel>?> Search(string? q, int clinicId, string clinicUserId)
        {
            try
            {
                // Trimming before the emptiness check means a whitespace-only query applies no
                // filter. For example, "  " becomes "" and the first 50 active drugs are returned.
                q = q?.Trim();
                var query = db.PrescriptionDrugs
                    .Where(x => x.ClinicId == clinicId && x.IsActive);

                if (!string.IsNullOrEmpty(q))
                {
                    // NameEn is optional, so it is checked for null before Contains. A drug
                    // without an English name can still match on its Arabic name.
                    query = query.Where(x =>
                        x.NameAr.Contains(q) ||
                        (x.NameEn != null && x.NameEn.Contains(q)));
                }

                // Take runs after OrderBy, so the 50 rows returned are the first ones in
                // Arabic-name order, not an arbitrary subset.
                return await query
                    .OrderBy(x => x.NameAr)
                    .Take(50)
                    .Select(x => new PrescriptionDrugViewModel
                    {
                        PrescriptionDrugId = x.PrescriptionDrugId,
                        Code = x.Code,
                        NameAr = x.NameAr,
                        NameEn = x.NameEn,
                        Form = x.Form,
                        Strength = x.Strength,
                        IsActive = x.IsActive,
                        Notes = x.Notes
                    })
                    .AsNoTracking()
                    .ToListAsync();
            }
            catch (Exception ex)
            {
                await LogError(ex, new { q });
                return null;
            }
        }
    }
}
