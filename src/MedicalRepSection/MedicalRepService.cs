/*
 * Reads medical rep records for one clinic through Entity Framework Core and maps them to view
 * models. The promotional company is loaded with each rep so that its name can be copied onto the
 * result. There are three read paths: a lookup by id, a paged and filtered search, and a short
 * typeahead list that can also pull in chosen ids. Each method catches any exception, logs it with
 * its input and returns null. Callers therefore get null both for a missing record and for a
 * failure.
 */
using AutoMapper;
using Chronicle.Services;
using ClinicModel.MedicalRepSection;
using HealthyPlusModel;
using HealthyPlusCore.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace ClinicService.MedicalRepSection
{
    public class MedicalRepService : BaseBusinessService<HealthyPlusModel.MedicalRepSection.MedicalRep, MedicalRepViewModel>, IMedicalRepService
    {
        public MedicalRepService(
            HealthyPlusContext db,
            IExternalApiLoggingService externalLogService,
            IMapper mapper,
            IErrorLoggingService errorLogger,
            IHttpContextAccessor httpContextAccessor)
            : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
        }

        /// <summary>
        /// This throws for every caller whatever the arguments, so reps can't be listed unfiltered
        /// through this service and must be read through Search or SearchByTerm.
        /// </summary>
        public override Task<List<MedicalRepViewModel>> GetAll(int clinicId, string clinicUserId) =>
            throw new Exception("you're not allowed to call this function");

        public override async Task<MedicalRepViewModel?> GetById(int id, int clinicId, string clinicUserId)
        {
            try
            {
                // Matching on both clinic and id means a rep id from another clinic returns null,
                // exactly like an id that doesn't exist.
                var rep = await db.MedicalReps
                    .Include(s => s.PromotionalCompany)
                    .FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.MedicalRepId == id);
                if (rep == null) return null;
                var vm = Mapper.Map<MedicalRepViewModel>(rep);
                // The company name is set after mapping and read through ?., so a rep with no
                // company gets a null name instead of an error.
                vm.PromotionalCompanyName = rep.PromotionalCompany?.Name;
                return vm;
            }
            catch (Exception e)
            {
                await LogError(e, id);
                return null;
            }
        }

        public async Task<SearchResponseViewModel?> Search(MedicalRepSearchModel model, int clinicId, string clinicUserId)
        {
            try
            {
                // A filter is skipped when its model value is null or empty. For example, Name ""
                // with IsActive null returns every rep of the clinic, sorted by name in descending
                // order.
                var query = db.MedicalReps
                    .Include(s => s.PromotionalCompany)
                    .Where(s => s.ClinicId == clinicId
                        && (string.IsNullOrEmpty(model.Name) || s.Name.Contains(model.Name))
                        && (string.IsNullOrEmpty(model.Mobile) || s.Mobile.Contains(model.Mobile))
                        && (model.PromotionalCompanyId == null || s.PromotionalCompanyId == model.PromotionalCompanyId)
                        && (model.IsActive == null || s.IsActive == model.IsActive))
                    .AsNoTracking()
                    .OrderByDescending(s => s.Name);

                var data = await query.Skip(model.Skip).Take(model.Take).ToListAsync();
                var list = data.Select(s =>
                {
                    var vm = Mapper.Map<MedicalRepViewModel>(s);
                    vm.PromotionalCompanyName = s.PromotionalCompany?.Name;
                    return vm;
                }).ToList();

                // Total is counted on the filtered query before paging, so it covers all matches.
                // For example, 45 matches with Skip 40 and Take 10 give 5 items and a Total of 45.
                return new SearchResponseViewModel { Total = await query.CountAsync(), Data = list };
            }
            catch (Exception e)
            {
                await LogError(e, model);
                return null;
            }
        }

        /// <summary>
        /// Typeahead search — returns minimal fields for dropdown display.
        /// Optionally always includes specific IDs (for pre-selected items).
        /// </summary>
        public async Task<object?> SearchByTerm(string term, string? includeIds, int clinicId, string clinicUserId)
        {
            try
            {
                // includeIds is a comma-separated list such as "3,7", which becomes [3, 7]. A
                // non-numeric entry makes int.Parse throw, so the catch block returns null.
                int[]? ids = null;
                if (!string.IsNullOrEmpty(includeIds))
                    ids = includeIds.Split(',').Select(int.Parse).ToArray();

                // Only active reps match. The term is checked against name, mobile and the text of
                // Code, and an empty term matches every active rep of the clinic.
                var baseQuery = db.MedicalReps
                    .Include(s => s.PromotionalCompany)
                    .Where(s => s.ClinicId == clinicId && s.IsActive
                        && (string.IsNullOrEmpty(term)
                            || s.Name.Contains(term)
                            || s.Mobile.Contains(term)
                            || s.Code.ToString().Contains(term)));

                // The term matches are capped at 20 and sorted by name in ascending order.
                var list = await baseQuery.AsNoTracking().OrderBy(s => s.Name).Take(20).ToListAsync();
                var include = new List<HealthyPlusModel.MedicalRepSection.MedicalRep>();
                // Requested ids are fetched with only the clinic filter, so a pre-selected rep
                // still appears even if it is inactive or doesn't match the term.
                if (ids != null)
                    include = await db.MedicalReps
                        .Include(s => s.PromotionalCompany)
                        .Where(s => s.ClinicId == clinicId && ids!.Contains(s.MedicalRepId))
                        .AsNoTracking()
                        .ToListAsync();

                // Included reps come first, and DistinctBy keeps the first copy of each id. A
                // pre-selected rep that also matches the term therefore appears once, at the
                // front, as a small anonymous object.
                return include
                    .Concat(list)
                    .DistinctBy(s => s.MedicalRepId)
                    .Select(s => new
                    {
                        s.MedicalRepId,
                        s.Name,
                        s.Mobile,
                        s.Code,
                        PromotionalCompanyId = s.PromotionalCompanyId,
                        PromotionalCompanyName = s.PromotionalCompany?.Name
                    })
                    .ToList();
            }
            catch (Exception e)
            {
                await LogError(e, term);
                return null;
            }
        }
    }
}
