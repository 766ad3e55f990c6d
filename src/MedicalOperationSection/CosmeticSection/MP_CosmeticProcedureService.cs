/*
 * Clinic service for cosmetic procedure records, which pair the shared medical operation row with
 * procedure-specific details. Viewing delegates to the cosmetic procedure helper. Editing runs
 * inside one database transaction: it first updates the shared operation through the inherited
 * EditMedicalOperation, then the procedure details through the helper, and then reloads the saved
 * record with GetById. Failures are logged and turned into a null result rather than thrown.
 */
using AutoMapper;

using Chronicle.Services;

using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Models;
using HealthyPlusCore.Models.MedicalOperationSection.CosmeticSection;

using HealthyPlusModel;
using HealthyPlusModel.MedicalOperationSection;
using HealthyPlusModel.MedicalOperationSection.CosmeticSection;

using HealthyPlusCommonHelper.MedicalOperationSection;
using HealthyPlusCommonHelper.MedicalOperationSection.CosmeticSection;
using HealthyPlusCore.Enums;

using Microsoft.AspNetCore.Http;
using HealthyPlusCommonHelper;

namespace ClinicService.MedicalOperationSection.CosmeticSection
{
    public class MP_CosmeticProcedureService : BaseMedicalFollowupService<MP_CosmeticProcedureFollowup, CosmeticProcedureFollowupViewModel, MP_CosmeticProcedurePageModel>, IMP_CosmeticProcedureService
    {
        private readonly IMP_CosmeticProcedureCommonHelper procedureCommonHelper;
        public MP_CosmeticProcedureService(
            HealthyPlusContext context,
            IExternalApiLoggingService externalLogService,
            IMapper mapper , IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor, IMedicalOperationCommonHelper medicalOperationCommonHelper, IMP_CosmeticProcedureCommonHelper procedureCommonHelper)
            : base(context, externalLogService, mapper,errorLogger,httpContextAccessor, medicalOperationCommonHelper)
        {
            // Records in the protected type field which operation type this service handles.
            type = MedicalOperationTypeEnum.CosmeticProcedure;
            this.procedureCommonHelper = procedureCommonHelper;
        }

        public async Task<object> View(int id, int clinicId, string clinicUserId)
        {
            try
            {
                return await procedureCommonHelper.View(id, clinicId, false);
            }
            catch (Exception e)
            {
                // The requested id is logged with the exception, and callers get null instead of
                // an error.
                await LogError(e, id);
                return null;
            }

        }
        public async Task<MP_CosmeticProcedurePageModel> Edit(MP_CosmeticProcedurePageModel model, int clinicId, string clinicUserId)
        {
            // An edit without an existing operation id is rejected with null before any
            // transaction is opened.
            if (model.MedicalOperation.MedicalOperationId == null)
                return null;
            using var transaction = db.Database.BeginTransaction();
            try
            {
                var data = await EditMedicalOperation(model.MedicalOperation, clinicId, clinicUserId);
                // The operation id comes from the record returned by the edit above, so both
                // updates refer to the same row.
                await procedureCommonHelper.Edit(model, data.MedicalOperationId, UserTypeEnum.Clinic, clinicId, clinicUserId);
                // Committing only after both updates means a failure in either one leaves neither
                // change saved.
                await transaction.CommitAsync();
               
                // Reloads the record after commit so the caller receives the stored state rather
                // than the submitted model.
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
