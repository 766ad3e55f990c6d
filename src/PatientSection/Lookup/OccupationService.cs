/*
 * Serves Occupation records as OccupationViewModel objects, adding nothing to the generic
 * BaseBusinessService it inherits from.
 */
using AutoMapper;
using Chronicle.Services;
using ClinicModel.PatientSection.Lookup;
using HealthyPlusModel;
using HealthyPlusModel.PatientSection.Lookup;
using Microsoft.AspNetCore.Http;

namespace ClinicService.PatientSection.Lookup
{
    /// <summary>
    /// The class declares no members, so all IOccupationService calls run base-class code with the
    /// dependencies passed through here.
    /// </summary>
    public class OccupationService(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IMapper mapper, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor) : BaseBusinessService<Occupation, OccupationViewModel>(db, externalLogService, mapper, errorLogger, httpContextAccessor), IOccupationService
    {

    }
}
