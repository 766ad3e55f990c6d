using ClinicModel.PatientSection;
using HealthyPlusCore.Models;

namespace HealthyPlusCommonHelper.PatientSection
{
    public interface IPatientMoneyPackageCommonHelper
    {
        /// <summary>
        /// The clinic's money packages that match the model's filters, newest first, each with what
        /// was refunded from it and what remains: one page (Skip, Take) and the number
        /// that match in all. Who sold each package is shown only with hasAdminPermission.
        /// </summary>
        Task<SearchResponseViewModel> Search(PatientMoneyPackageSearchModel model, int clinicId, bool hasAdminPermission);
    }
}
