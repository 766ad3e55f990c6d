using AutoMapper;
using Chronicle.Services;
using ClinicModel.PatientSection.Lookup;
using HealthyPlusModel;
using HealthyPlusModel.PatientSection.Lookup;
using Microsoft.AspNetCore.Http;

namespace ClinicService.PatientSection.Lookup
{
    /// <summary>
    /// Provides services for managing patient classifications.
    /// </summary>
    public class PatientClassificationService(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IMapper mapper, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor) : BaseBusinessService<PatientClassification, PatientClassificationViewModel>(db, externalLogService, mapper, errorLogger, httpContextAccessor), IPatientClassificationService
    {

    }
}
