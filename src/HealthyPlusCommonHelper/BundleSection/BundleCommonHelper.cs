/*
 * Lists a clinic's bundles for a search screen. Search filters the clinic's bundles by the
 * optional name, code and active state, orders them newest first, counts every match and then
 * reads one page of them.
 */
using Chronicle.Services;
using HealthyPlusCore.Models;
using HealthyPlusCore.Models.BundleSection;
using HealthyPlusModel;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace HealthyPlusCommonHelper.BundleSection
{
    /// <summary>
    /// Adds bundle search to the shared clinic database, logging and per-clinic code helpers it
    /// inherits.
    /// </summary>
    public class BundleCommonHelper : BaseCommonHelper, IBundleCommonHelper
    {
        public BundleCommonHelper(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor)
            : base(db, externalLogService, errorLogger, httpContextAccessor)
        {
        }

        public async Task<SearchResponseViewModel> Search(BundleSearchModel model, int clinicId)
        {
            // Each filter that is null or empty drops out of the query, so a model with only
            // paging set gives all of the clinic's bundles. The query is built once and run twice
            // below.
            var query = db.Bundles
                .Where(s => s.ClinicId == clinicId
                            && (string.IsNullOrEmpty(model.Name) || s.Name.Contains(model.Name))
                            && (model.Code == null || s.Code == model.Code)
                            && (model.IsActive == null || s.IsActive == model.IsActive))
                .AsNoTracking()
                .OrderByDescending(s => s.CreatedDate);

            // Total counts every match before paging, while Data holds only the page. For example,
            // Skip 20 and Take 10 over 35 matches gives Total 35 and the 21st to 30th newest
            // bundles.
            return new SearchResponseViewModel
            {
                Total = await query.CountAsync(),
                Data = await query.Skip(model.Skip).Take(model.Take).Select(s => new
                {
                    s.BundleId,
                    s.Code,
                    s.Name,
                    s.TotalPrice,
                    s.IsActive,
                    s.IsLock,
                    s.StartDate,
                    s.EndDate,
                    s.LimitedNumber,
                    s.ParentId,
                }).ToListAsync(),
            };
        }
    }
}
