/*
 * Reads promotional companies for one clinic in two ways. One is a paged, filtered search that
 * returns a total with the mapped page. The other is a compact list of active companies for
 * pickers. Both methods catch exceptions, log them and return null.
 */
using AutoMapper;
using Chronicle.Services;
using ClinicModel.MedicalRepSection;
using HealthyPlusModel;
using HealthyPlusModel.MedicalRepSection;
using HealthyPlusCore.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace ClinicService.MedicalRepSection
{
    public class PromotionalCompanyService : BaseBusinessService<HealthyPlusModel.MedicalRepSection.PromotionalCompany, PromotionalCompanyViewModel>, IPromotionalCompanyService
    {
        public PromotionalCompanyService(
            HealthyPlusContext db,
            IExternalApiLoggingService externalLogService,
            IMapper mapper,
            IErrorLoggingService errorLogger,
            IHttpContextAccessor httpContextAccessor)
            : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
        }

        public async Task<SearchResponseViewModel?> Search(PromotionalCompanySearchModel model, int clinicId, string clinicUserId)
        {
            try
            {
                // The name and active filters are skipped when their values are empty or null, and
                // results are sorted by name in descending order.
                var query = db.PromotionalCompanies
                    .Where(s => s.ClinicId == clinicId
                        && (string.IsNullOrEmpty(model.Name) || s.Name.Contains(model.Name))
                        && (model.IsActive == null || s.IsActive == model.IsActive))
                    .AsNoTracking()
                    .OrderByDescending(s => s.Name);

                // The count runs first over the whole filtered set, then the page runs as a second
                // query. Total therefore reflects all matches, not just the returned slice.
                return new SearchResponseViewModel
                {
                    Total = await query.CountAsync(),
                    Data = Mapper.Map<List<PromotionalCompanyViewModel>>(await query.Skip(model.Skip).Take(model.Take).ToListAsync())
                };
            }
            catch (Exception e)
            {
                await LogError(e, model);
                return null;
            }
        }

        public async Task<object?> GetAll(int clinicId, string clinicUserId)
        {
            try
            {
                // Only active companies are returned, sorted by name in ascending order. They are
                // projected in the query to id, name and code, so no mapper is involved.
                return await db.PromotionalCompanies
                    .Where(s => s.ClinicId == clinicId && s.IsActive)
                    .OrderBy(s => s.Name)
                    .Select(s => new { s.PromotionalCompanyId, s.Name, s.Code })
                    .AsNoTracking()
                    .ToListAsync();
            }
            catch (Exception e)
            {
                // The log entry carries a label built from the runtime type name, since this
                // method has no search input to record.
                await LogError(e, $"{GetType().Name}/GetAll");
                return null;
            }
        }
    }
}
