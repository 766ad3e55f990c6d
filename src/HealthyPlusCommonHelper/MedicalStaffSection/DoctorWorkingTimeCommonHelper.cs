using Chronicle.Services;
using HealthyPlusModel;
using Microsoft.AspNetCore.Http;

namespace HealthyPlusCommonHelper.MedicalStaffSection
{
    public class DoctorWorkingTimeCommonHelper : BaseCommonHelper, IDoctorWorkingTimeCommonHelper
    {
        public DoctorWorkingTimeCommonHelper(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor)
            : base(db, externalLogService, errorLogger, httpContextAccessor)
        {
        }
    }
}
