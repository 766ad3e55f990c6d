/*
 * Serves marital status lookups by closing the generic lookup service over MaritalStatus and
 * MaritalStatusViewModel, so the inherited GetAll returns every MaritalStatus row mapped to view
 * models.
 */
using AutoMapper;
using ClinicModel.TuningSection;
using Chronicle.Services;
using HealthyPlusModel;
using Microsoft.AspNetCore.Http;
using HealthyPlusModel.TuningSection;

namespace ClinicService.TuningSection
{
    public class MaritalStatusService : BaseSystemLookupService<MaritalStatus, MaritalStatusViewModel>, IMaritalStatusService
    {
        public MaritalStatusService(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IMapper mapper, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor) : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
        }
    }
}
