/*
 * Serves blood type lookups by closing the generic lookup service over BloodType and
 * BloodTypeViewModel, so the inherited GetAll returns every BloodType row mapped to view models.
 */
using AutoMapper;
using ClinicModel.TuningSection;
using Chronicle.Services;
using HealthyPlusModel;
using Microsoft.AspNetCore.Http;
using HealthyPlusModel.TuningSection;

namespace ClinicService.TuningSection
{
    public class BloodTypeService : BaseSystemLookupService<BloodType, BloodTypeViewModel>, IBloodTypeService
    {
        public BloodTypeService(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IMapper mapper, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor) : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
        }
    }
}
