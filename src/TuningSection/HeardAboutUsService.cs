/*
 * Serves heard-about-us lookups by closing the generic lookup service over HeardAboutUs and
 * HeardAboutUsViewModel, so the inherited GetAll returns every HeardAboutUs row mapped to view
 * models.
 */
using AutoMapper;
using ClinicModel.TuningSection;
using Chronicle.Services;
using Microsoft.AspNetCore.Http;
using HealthyPlusModel;
using HealthyPlusModel.TuningSection;

namespace ClinicService.TuningSection
{
    public class HeardAboutUsService : BaseSystemLookupService<HeardAboutUs, HeardAboutUsViewModel>, IHeardAboutUsService
    {
        public HeardAboutUsService(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IMapper mapper, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor) : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
        }
    }
}
