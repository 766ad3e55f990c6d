using HealthyPlusCore.Models;
using HealthyPlusCore.Models.BundleSection;

namespace HealthyPlusCommonHelper.BundleSection
{
    public interface IBundleCommonHelper
    {
        /// <summary>
        /// The clinic's bundles that match the model's filters, newest first: one page (Skip,
        /// Take) and the number that match in all.
        /// </summary>
        Task<SearchResponseViewModel> Search(BundleSearchModel model, int clinicId);
    }
}
