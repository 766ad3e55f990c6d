/*
 * Looks up which branches of one clinic a given clinic user is linked to. It reads the
 * user-to-branch link table and projects each link that is not flagged deleted onto its branch's
 * id, code, name and main flag.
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
    public class ClinicBranchService : BaseService, IClinicBranchService
    {
        public ClinicBranchService(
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
        /// The filter joins through ClinicBranch to match the clinic, compares the user id exactly,
        /// and skips links whose own IsDeleted flag is true.
        /// </summary>
        public async Task<object> GetUserBranches(int clinicId, string clinicUserId)
        {
            var item = await db.ClinicUserClinicBranchs.Include(s => s.ClinicBranch).Where(s => s.ClinicBranch.ClinicId == clinicId && s.ClinicUserId == clinicUserId && s.IsDeleted == false)
                   .Select(s => new
                   {
                       s.ClinicBranchId,
                       s.ClinicBranch.Code,
                       s.ClinicBranch.Name,
                       s.ClinicBranch.IsMain,
                   }).ToListAsync();
            // An empty result becomes null rather than an empty list, so callers must check for
            // null; for example, a user with no live links in clinic 5 gets null.
            if (item.Count == 0)
                return null;
            return item;
        }
    }
}
