/*
 * Serves country lookups by closing the generic lookup service over Country and CountryViewModel,
 * so the inherited GetAll returns every Country row mapped to view models.
 */
using AutoMapper;
using ClinicModel.TuningSection;
using Chronicle.Services;
using HealthyPlusModel;
using Microsoft.AspNetCore.Http;
using HealthyPlusModel.TuningSection;

namespace ClinicService.TuningSection
{
    public class CountryService : BaseSystemLookupService<Country, CountryViewModel>, ICountryService
    {
        public CountryService(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IMapper mapper, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor) : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
        }
    }
}
