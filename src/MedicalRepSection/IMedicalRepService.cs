using ClinicModel.MedicalRepSection;
using HealthyPlusModel.MedicalRepSection;
using HealthyPlusCore.Models;
using System.Threading.Tasks;

namespace ClinicService.MedicalRepSection
{
    /// <summary>
    /// Manages medical rep records including search, filtering, and term-based selection.
    /// </summary>
    public interface IMedicalRepService : IBaseBusinessService<MedicalRep, MedicalRepViewModel>
    {
        /// <summary>
        /// Searches medical reps with comprehensive filtering
        /// </summary>
        /// <param name="model">Search criteria</param>
        /// <param name="clinicId">The clinic identifier</param>
        /// <param name="clinicUserId">The clinic user identifier</param>
        /// <returns>Search response with total count and paginated results</returns>
        Task<SearchResponseViewModel> Search(MedicalRepSearchModel model, int clinicId, string clinicUserId);

        /// <summary>
        /// Gets medical reps filtered by a search term (name or phone).
        /// Optionally includes additional rep IDs for shared entity support.
        /// </summary>
        /// <param name="term">Search term to filter by name or phone</param>
        /// <param name="includeIds">Comma-separated IDs that must be included even if not matching the term</param>
        /// <param name="clinicId">The clinic identifier</param>
        /// <param name="clinicUserId">The clinic user identifier</param>
        /// <returns>List of medical rep objects</returns>
        Task<object> SearchByTerm(string term, string includeIds, int clinicId, string clinicUserId);
    }
}
