/*
 * Reads a clinic's operations for a filtered, paged list and finds which of the clinic's branches
 * a clinic user is linked to; neither method changes data.
 */
using Chronicle.Services;
using HealthyPlusCore.Models;
using HealthyPlusCore.Models.OperationSection;
using HealthyPlusModel;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace HealthyPlusCommonHelper.OperationSection
{
    public class OperationCommonHelper : BaseCommonHelper, IOperationCommonHelper
    {
        public OperationCommonHelper(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor)
            : base(db, externalLogService, errorLogger, httpContextAccessor)
        {
        }

        public async Task<SearchResponseViewModel> Search(OperationSearchModel model, int clinicId)
        {
            // Each filter applies only when its model value is set. Name matches by part, while
            // code, category and active state match exactly.
            var query = db.Operations
                .Where(s => s.ClinicId == clinicId
                            && (string.IsNullOrEmpty(model.Name) || s.Name.Contains(model.Name))
                            && (model.Code == null || s.Code == model.Code)
                            && (model.OperationCategoryId == null || s.OperationCategoryId == model.OperationCategoryId)
                            && (model.IsActive == null || s.IsActive == model.IsActive))
                .AsNoTracking()
                .OrderByDescending(s => s.CreatedDate);

            // Total counts all matches before paging. An operation without a category shows an
            // empty category name rather than null.
            return new SearchResponseViewModel
            {
                Total = await query.CountAsync(),
                Data = await query.Skip(model.Skip).Take(model.Take).Select(s => new
                {
                    s.OperationId,
                    s.Code,
                    s.Name,
                    s.Cost,
                    s.IsActive,
                    s.IsLock,
                    s.Color,
                    s.OperationCategoryId,
                    OperationCategory = s.OperationCategory == null ? "" : s.OperationCategory.Name,
                }).ToListAsync(),
            };
        }

        public Task<List<int>> GetClinicBranchForClinicUser(int clinicId, string clinicUserId)
        {
            // A link counts only if it is not deleted and its branch belongs to clinicId and is
            // not deleted, so links to another clinic's branches are left out. The task is
            // returned without await, so query errors surface where the caller awaits it.
            return db.ClinicUserClinicBranchs
                .Where(s => s.ClinicUserId == clinicUserId && !s.IsDeleted
                            && db.ClinicBranches.Any(b => b.ClinicBranchId == s.ClinicBranchId && b.ClinicId == clinicId && !b.IsDeleted))
                .Select(s => s.ClinicBranchId)
                .ToListAsync();
        }
    }
}
