/*
 * Keeps one medical rep visit settings row per clinic, found by ClinicId. GetSettings returns
 * built-in defaults when the row is missing, and SaveSettings either creates the row or updates
 * it. Both methods log any exception with their input and return null.
 */
using AutoMapper;
using Chronicle.Services;
using ClinicModel.MedicalRepSection;
using HealthyPlusModel;
using HealthyPlusModel.MedicalRepSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace ClinicService.MedicalRepSection
{
    public class MedicalRepVisitSettingsService : BaseService, IMedicalRepVisitSettingsService
    {
        public MedicalRepVisitSettingsService(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IMapper mapper,
            IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor)
            : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
        }

        public async Task<MedicalRepVisitSettingsViewModel?> GetSettings(int clinicId, string clinicUserId)
        {
            try
            {
                var settings = await db.MedicalRepVisitSettings.FirstOrDefaultAsync(s => s.ClinicId == clinicId);
                // These defaults of 30 minutes and 30 days are not saved. The row is only created
                // on the first call to SaveSettings.
                if (settings == null)
                    return new MedicalRepVisitSettingsViewModel { VisitDurationMinutes = 30, MinDaysBetweenSameDoctorVisit = 30 };
                return Mapper.Map<MedicalRepVisitSettingsViewModel>(settings);
            }
            catch (Exception e)
            {
                await LogError(e, clinicId);
                return null;
            }
        }

        public async Task<MedicalRepVisitSettingsViewModel?> SaveSettings(MedicalRepVisitSettingsViewModel model, int clinicId, string clinicUserId)
        {
            try
            {
                var settings = await db.MedicalRepVisitSettings.FirstOrDefaultAsync(s => s.ClinicId == clinicId);
                if (settings == null)
                {
                    // A new row is mapped from the whole model before the clinic and creation
                    // audit fields are set, and its Code is always 1.
                    settings = Mapper.Map<MedicalRepVisitSettings>(model);
                    settings.ClinicId = clinicId;
                    settings.CreatedId = clinicUserId;
                    settings.CreatedDate = DateTime.UtcNow;
                    settings.Code = 1;
                    await db.MedicalRepVisitSettings.AddAsync(settings);
                }
                else
                {
                    // An update copies only the two setting values and the modification audit
                    // fields, so any other fields on the model are ignored.
                    settings.VisitDurationMinutes = model.VisitDurationMinutes;
                    settings.MinDaysBetweenSameDoctorVisit = model.MinDaysBetweenSameDoctorVisit;
                    settings.ModifiedId = clinicUserId;
                    settings.ModifiedDate = DateTime.UtcNow;
                }
                // One SaveChangesAsync call writes either the insert or the update, and the result
                // is mapped from the saved entity, not from the incoming model.
                await db.SaveChangesAsync();
                return Mapper.Map<MedicalRepVisitSettingsViewModel>(settings);
            }
            catch (Exception e)
            {
                await LogError(e, model);
                return null;
            }
        }
    }
}
