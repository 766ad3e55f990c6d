using AutoMapper;
using Chronicle.Services;
using ClinicModel.PatientSection.Lookup;
using HealthyPlusModel;
using HealthyPlusModel.PatientSection.Lookup;
using Microsoft.AspNetCore.Http;

namespace ClinicService.PatientSection.Lookup
{
    /// <summary>
    /// Provides services for managing companies, including retrieving company information.
    /// </summary>
    public class CompanyService(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IMapper mapper, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor) : BaseBusinessService<Company, CompanyViewModel>(db, externalLogService, mapper, errorLogger, httpContextAccessor), ICompanyService
    {

    }
}
