/*
 * Lists the townships of one town: GetAll loads the Townships rows whose TownId matches and maps
 * them to TownshipViewModel with the mapper inherited from BaseService. An unknown town id gives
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
    public class TownshipService: BaseService, ITownshipService
    {
        public TownshipService(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IMapper mapper, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor) : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
        }

        public async Task<List<TownshipViewModel>> GetAll(int townId, int clinicId, string clinicUserId)
        {
            var model = await db.Townships.Where(x=>x.TownId== townId).ToListAsync();

            return Mapper.Map<List<TownshipViewModel>>(model);
        }
    }
}
