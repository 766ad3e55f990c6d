/*
 * Exposes clinic bank records through a service that adds no members of its own: its operations
 * come from the generic base service, closed over the ClinicBank entity and its
 * ClinicBankViewModel.
 */
using AutoMapper;
using Chronicle.Services;
using ClinicModel.ClinicSection;
using HealthyPlusModel;
using HealthyPlusModel.ClinicSection;
using ClinicService.ClinicSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using HealthyPlusCommonHelper;

namespace ClinicService.ClinicSection
{
    public class ClinicBankService : BaseBusinessService<ClinicBank, ClinicBankViewModel>, IClinicBankService
    {
        /// <summary>
        /// Forwards all five dependencies unchanged to the base constructor; this class keeps no
        /// state of its own.
        /// </summary>
        public ClinicBankService(
            HealthyPlusContext db,
            IExternalApiLoggingService externalLogService,
            IMapper mapper,
            IErrorLoggingService errorLogger,
            IHttpContextAccessor httpContextAccessor) : base(
                db,
                externalLogService,
                mapper,
                errorLogger,
                httpContextAccessor)
        {
        }
    }
}
