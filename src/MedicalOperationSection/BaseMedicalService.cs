/*
 * Clinic-side entry point for creating and editing the shared medical operation record. Each
 * method hands the work to the injected medical operation helper and tags the call as coming from
 * a clinic user, passing the clinic id and clinic user id along.
 */
using AutoMapper;

using Chronicle.Services;

using HealthyPlusCommonHelper;
using HealthyPlusCommonHelper.MedicalOperationSection;

using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Models;
using HealthyPlusCore.Models.MedicalOperationSection;

using HealthyPlusModel;
using HealthyPlusModel.MedicalOperationSection;

using Microsoft.AspNetCore.Http;

namespace ClinicService.MedicalOperationSection
{
    public class BaseMedicalService : BaseService, IBaseService, IBaseCommonHelper
    {
        private readonly IMedicalOperationCommonHelper _medicalOperationCommonHelper;
        /// <summary>
        /// Protected so derived services can record their operation type; neither method below
        /// reads it.
        /// </summary>
        protected MedicalOperationTypeEnum type;

        public BaseMedicalService(HealthyPlusContext context, IExternalApiLoggingService externalLogService, IMapper mapper, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor, IMedicalOperationCommonHelper medicalOperationCommonHelper) : base(context, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
            _medicalOperationCommonHelper = medicalOperationCommonHelper;
        }

        /// <summary>
        /// The type parameter shadows the type field, so the value passed in here, not the field,
        /// is what reaches the helper.
        /// </summary>
        public async Task<MedicalOperation> InsertMedicalOperation(MedicalOperationViewModel model, MedicalOperationTypeEnum type, int clinicId, string clinicUserId)
        {
            // AutoMapper converts the view model to the entity before the helper inserts it; the
            // edit path below passes the view model straight through instead.
            MedicalOperation data = Mapper.Map<MedicalOperation>(model);
            return await _medicalOperationCommonHelper.InsertMedicalOperation(data, type, HealthyPlusCore.Enums.UserTypeEnum.Clinic, clinicId, clinicUserId);
        }

        public async Task<MedicalOperation> EditMedicalOperation(MedicalOperationViewModel model, int clinicId, string clinicUserId)
        {
            return await _medicalOperationCommonHelper.EditMedicalOperation(model, HealthyPlusCore.Enums.UserTypeEnum.Clinic, clinicId, clinicUserId);
        }
    }
}
