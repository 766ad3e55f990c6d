/*
 * Lists the lockers of one clinic that a clinic user is linked to. It reads the user-to-locker
 * link table and projects each link not flagged deleted onto the locker's id, code, name and
 * ClinicBranchId.
 */
using AutoMapper;
using Chronicle.Services;
using HealthyPlusModel;
using HealthyPlusModel.ClinicSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using HealthyPlusCommonHelper;
namespace ClinicService.ClinicSection
{
    public class ClinicLockerService : BaseService, IClinicLockerService
    {
        public ClinicLockerService(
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

        /// <summary>
        /// Unlike the branch lookup, no match returns an empty list, not null, so callers of both
        /// lookups must handle the two cases differently.
        /// </summary>
        public async Task<object> GetUserLockers(int clinicId, string clinicUserId)
        {
            return await db.ClinicUserClinicLockers.Include(s => s.ClinicLocker).Where(s => s.ClinicLocker.ClinicId == clinicId && s.ClinicUserId == clinicUserId && s.IsDeleted == false)
                .Select(s => new
                {
                    s.ClinicLockerId,
                    s.ClinicLocker.Code,
                    s.ClinicLocker.Name,
                    s.ClinicLocker.ClinicBranchId,
                }).ToListAsync();
        }
    }
}
