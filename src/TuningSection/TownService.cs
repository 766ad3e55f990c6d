/*
 * Lists the towns of one state: GetAll loads the Towns rows whose StateId matches and maps them to
 * TownViewModel with the mapper inherited from BaseService. An unknown state id gives an empty
 * list, not an exception.
 */
using AutoMapper;
using ClinicModel.TuningSection;
using Chronicle.Services;
using HealthyPlusModel;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace ClinicService.TuningSection
{
    public class TownService: BaseService, ITownService
    {
        public TownService(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IMapper mapper, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor) : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
        }

        public async Task<List<TownViewModel>> GetAll(int stateId, int clinicId, string clinicUserId)
        {
            var model = await db.Towns.Where(x=>x.StateId== stateId).ToListAsync();

            return Mapper.Map<List<TownViewModel>>(model);
        }
    }
}
