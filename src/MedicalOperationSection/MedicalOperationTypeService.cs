/*
 * Lookup service for medical operation types. All of its behaviour comes from the generic system
 * lookup base, specialised here for the operation type entity and its view model.
 */
using AutoMapper;

using Chronicle.Services;

using HealthyPlusCore.Interface;
using HealthyPlusCore.Models.MedicalOperationSection;

using HealthyPlusModel;
using HealthyPlusModel.MedicalOperationSection;

using Microsoft.AspNetCore.Http;

namespace ClinicService.MedicalOperationSection
{
    public class MedicalOperationTypeService : BaseSystemLookupService<MedicalOperationType, MedicalOperationTypeViewModel>, IMedicalOperationTypeService
    {
        /// <summary>
        /// Only forwards its dependencies to the base constructor.
        /// </summary>
        public MedicalOperationTypeService(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IMapper mapper, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor) : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
        }
    }
}
