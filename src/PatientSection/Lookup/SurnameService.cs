using AutoMapper;
using Chronicle.Services;
using ClinicModel.PatientSection.Lookup;
using HealthyPlusModel;
using HealthyPlusModel.PatientSection.Lookup;
using Microsoft.AspNetCore.Http;

namespace ClinicService.PatientSection.Lookup
{
    /// <summary>
    /// Provides services for managing surnames.
    /// </summary>
    public class SurnameService(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IMapper mapper, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor) : BaseBusinessService<Surname, SurnameViewModel>(db, externalLogService, mapper, errorLogger, httpContextAccessor), ISurnameService
    {

    }
}
