/*
 * Clinic service for laser treatment records. Viewing goes through the laser helper, and editing
 * updates the shared medical operation and then the laser details in one transaction before
 * reloading the result. It can also find a patient's most recent laser operation in the clinic,
 * returning an empty page model when the patient has none. Every public method here logs
 * exceptions and returns null instead of throwing.
 */
using AutoMapper;

using Chronicle.Services;

using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Models;
using HealthyPlusCore.Models.MedicalOperationSection;
using HealthyPlusCore.Models.MedicalOperationSection.CosmeticSection;

using HealthyPlusModel;
using HealthyPlusModel.MedicalOperationSection;
using HealthyPlusModel.MedicalOperationSection.CosmeticSection;
using HealthyPlusModel.PatientSection;

using HealthyPlusCommonHelper.MedicalOperationSection;
using HealthyPlusCommonHelper.MedicalOperationSection.CosmeticSection;
using ClinicModel;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Http;
using HealthyPlusCommonHelper;
using HealthyPlusCore.Enums;


namespace ClinicService.MedicalOperationSection.CosmeticSection
{
    public class MP_LaserService : BaseMedicalFollowupService<MP_Laser, MP_LaserViewModel, MP_LaserPageModel>, IMP_LaserService
    {
        private readonly IMP_LaserCommonHelper laserCommonHelper;
        public MP_LaserService(
            HealthyPlusContext context,
            IExternalApiLoggingService externalLogService,
            IMapper mapper, IErrorLoggingService errorLogger,
            IHttpContextAccessor httpContextAccessor, IMedicalOperationCommonHelper medicalOperationCommonHelper, IMP_LaserCommonHelper laserCommonHelper) :
            base(context, externalLogService, mapper, errorLogger, httpContextAccessor, medicalOperationCommonHelper)
        {
            this.type = MedicalOperationTypeEnum.Laser;
            this.laserCommonHelper = laserCommonHelper;
        }
        public async Task<object> View(int id, int clinicId, string clinicUserId)
        {
            try
            {
                return await laserCommonHelper.View(id, clinicId, false);
            }
            catch (Exception e)
            {
                // Logs the requested id with the failure; callers must handle a null result.
                await LogError(e, id);
                return null;
            }
        }
        public async Task<MP_LaserPageModel> GetByPatientId(int patientId, int clinicId, string clinicUserId)
        {
            try
            {
                // Read-only query without change tracking: it picks this patient's laser
                // operations in this clinic, orders them newest OperationDate first and keeps only
                // the id. With two operations, the one with the later OperationDate is chosen.
                var data = await db.MedicalOperations.AsNoTracking().Where(s => s.ClinicId == clinicId && s.PatientId == patientId && s.MedicalOperationTypeId == (int)type).OrderByDescending(s => s.OperationDate).Select(s => s.MedicalOperationId).FirstOrDefaultAsync();
                // The selected id defaults to 0 when nothing matches, so 0 means the patient has
                // no laser operation yet and gets a blank model carrying only the patient id.
                if (data == 0)
                    return new MP_LaserPageModel()
                    {
                        MedicalOperation = new MedicalOperationViewModel()
                        {
                            PatientId = patientId,

                        }
                    };
                // Loads the full page model for the newest operation found.
                return await GetById(data, clinicId, clinicUserId);
             }
            catch (Exception e)
            {
                await LogError(e, patientId);
                return null;
            }
        }
        public async Task<MP_LaserPageModel> Edit(MP_LaserPageModel model, int clinicId, string clinicUserId)
        {
            // A model without an operation id cannot be edited and returns null before a
            // transaction starts.
            if (model.MedicalOperation.MedicalOperationId == null)
                return null;
            using var transaction = db.Database.BeginTransaction();
            try
            {
                var data = await EditMedicalOperation(model.MedicalOperation, clinicId, clinicUserId);
                await laserCommonHelper.Edit(model, data.MedicalOperationId, UserTypeEnum.Clinic, clinicId, clinicUserId);
                // The commit waits until both the operation and the laser details are updated, so
                // a failure in either leaves neither change saved.
                await transaction.CommitAsync();
               
                // The returned model is read again from the database after the commit.
                return await GetById(data.MedicalOperationId, clinicId, clinicUserId);
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                await LogError(ex, model);
                return null;
            }
        }
    }
}
