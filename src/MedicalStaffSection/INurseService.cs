using ClinicModel.MedicalStaffSection;
using HealthyPlusCore.Models;
using HealthyPlusModel.MedicalStaffSection;
using HealthyPlusCore.Models.MedicalStaffSection;
using System.Threading.Tasks;

namespace ClinicService.MedicalStaffSection
{
    /// <summary>
    /// Service interface for managing nurses including profile and login management.
    /// Inherits from IBaseBusinessService for standard CRUD and IBaseCommonHelper for shared IQueryable clinic filtering.
    /// </summary>
    public interface INurseService : IBaseBusinessService<Nurse, NurseViewModel>
    {
        /// <summary>
        /// Searches nurses with dynamic filtering by name, specialization, status, and login state
        /// </summary>
        /// <param name="model">Search criteria</param>
        /// <param name="clinicId">The clinic identifier</param>
        /// <param name="clinicUserId">The clinic user identifier</param>
        /// <returns>Search response with paginated results</returns>
        Task<SearchResponseViewModel> Search(NurseSearchModel model, int clinicId, string clinicUserId);

        /// <summary>
        /// Searches nurses by name term with optional additional IDs
        /// </summary>
        /// <param name="term">Search term for nurse name</param>
        /// <param name="includeIds">Comma-separated nurse IDs to always include</param>
        /// <param name="clinicId">The clinic identifier</param>
        /// <param name="clinicUserId">The clinic user identifier</param>
        /// <returns>Anonymous list of matching nurses</returns>
        Task<object> SearchByTerm(string term, string includeIds, int clinicId, string clinicUserId);
    }
}
