using HealthyPlusCore.Models;
using HealthyPlusCore.Models.OperationSection;

namespace HealthyPlusCommonHelper.OperationSection
{
    public interface IOperationCommonHelper
    {
        /// <summary>
        /// The clinic's operations that match the model's filters, newest first: one page
        /// (Skip, Take) and the number that match in all.
        /// </summary>
        Task<SearchResponseViewModel> Search(OperationSearchModel model, int clinicId);

        /// <summary>
        /// The ids of the clinic's branches the user is linked to (links and branches not deleted).
        /// </summary>
        Task<List<int>> GetClinicBranchForClinicUser(int clinicId, string clinicUserId);
    }
}
