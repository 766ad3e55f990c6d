/*
 * Declares the bundle service contract: generic per-clinic CRUD plus lock removal, model-based
 * search and search by term.
 */
using ClinicModel.BundleSection;
using ClinicModel.ClinicUserSection;
using ClinicService.ClinicUserSection;
using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Models;
using HealthyPlusCore.Models.BundleSection;
using HealthyPlusModel.BundleSection;

namespace ClinicService.BundleSection
{
    public interface IBundleService : IBaseBusinessService<Bundle, BundleViewModel>
    {
        Task<bool> RemoveLock(int id, int clinicId, string clinicUserId);
        Task<SearchResponseViewModel> Search(BundleSearchModel model, int clinicId, string clinicUserId);
        /// <summary>
        /// The ids to include arrive as one string rather than a list, and topLevelOnly is a flag
        /// passed to the term search.
        /// </summary>
        Task<object> SearchByTerm(string term, string includeIds, bool topLevelOnly, int clinicId, string clinicUserId);
    }
}
