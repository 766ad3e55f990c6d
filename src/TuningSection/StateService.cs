/*
 * Lists the states of one country: GetAll loads the States rows whose CountryId matches and maps
 * them to StateViewModel with the mapper inherited from BaseService. An unknown country id gives
 * an empty list, not an exception.
 */
using AutoMapper;
using ClinicModel.TuningSection;
using Chronicle.Services;
using HealthyPlusModel;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace ClinicService.TuningSection
{
    public class StateService: BaseService, IStateService
    {
        public StateService(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IMapper mapper, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor) : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
        }

        public async Task<List<StateViewModel>> GetAll(int countryId, int clinicId, string clinicUserId)
        {
            var model = await db.States.Where(x=>x.CountryId== countryId).ToListAsync();

            return Mapper.Map<List<StateViewModel>>(model);
        }
    }
}
