/*
 * Lists the most recently created units, up to 500, belonging to the clinics related to a given
 * clinic and user. Each unit is reduced to its id, name, code and its clinic's id and name. GetAll
 * first resolves the related clinic ids through the inherited GetRelatedClinic, then filters
 * db.Units on them.
 */
using AutoMapper;
using ClinicModel.DrugSection;
using Chronicle.Services;
using HealthyPlusModel;
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.DrugSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ClinicService.DrugSection
{
    public class UnitService : BaseBusinessService<Unit, UnitViewModel>, IUnitService
    {
        public UnitService(HealthyPlusContext db, IMapper mapper, IErrorLoggingService errorLogger,IHttpContextAccessor httpContextAccessor ,IExternalApiLoggingService externalLogService) : base(db,externalLogService, mapper, errorLogger,httpContextAccessor) { }
        public async Task<object> GetAll(int clinicId, string clinicUserId)
        {
            try
            {
                var relatedClinicIds = await GetRelatedClinic(clinicId, clinicUserId);
                // Sorting by CreatedDate before Take makes the cap keep the newest 500 units
                // rather than an arbitrary subset.
                var units = await db.Units
                    .Include(s => s.Clinic)
                    .Where(s => relatedClinicIds.Contains(s.ClinicId))
                    .OrderByDescending(s => s.CreatedDate)
                    .Take(500)
                    .AsNoTracking()
                    .Select(s =>new
                    {
                         s.UnitId,
                         s.Name,
                         s.Code,
                         Clinic = new {s.Clinic.ClinicId, s.Clinic.Name}
                    })
                    .ToListAsync();

                return units;
            }
            catch (Exception ex)
            {
                await LogError(ex, GetType().Name + "/GetAll");
            }
            // This is reached only after an exception has been logged, so a null result means
            // failure while an empty list means no matching units.
            return null;
        }
    }
}
