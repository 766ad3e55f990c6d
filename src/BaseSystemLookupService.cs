/*
 * Generic read-only lookup: the constructor resolves the DbSet for entity type T1 once from the
 * context, and GetAll maps its rows to a list of T2 with the inherited mapper.
 */
using Chronicle.Services;
using HealthyPlusCommonHelper;
using HealthyPlusModel;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace ClinicService
{
    public class BaseSystemLookupService<T1, T2> : BaseService, IBaseSystemLookupService<T1, T2>
      where T1 : class
      where T2 : class
    {
        private readonly DbSet<T1> dbSet;

        public BaseSystemLookupService(HealthyPlusContext db, IExternalApiLoggingService externalLogService, AutoMapper.IMapper mapper, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor) : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
            dbSet = db.Set<T1>();
        }

        /// <summary>
        /// Loads the whole table with no filter or ordering; it is virtual so a subclass can narrow
        /// it.
        /// </summary>
        public virtual async Task<List<T2>> GetAll()
        {
            return Mapper.Map<List<T2>>(await dbSet.ToListAsync());
        }
    }
}
