/*
 * Declares a paged patient bundle search and unpaged export rows, both taking the same filters and
 * the return-visibility flag.
 */
using HealthyPlusCore.Models;
using HealthyPlusCore.Models.PatientSection.PatientBundleSection;

namespace HealthyPlusCommonHelper.PatientSection
{
    public interface IPatientBundleCommonHelper
    {
        Task<SearchResponseViewModel> Search(PatientBundleSearchModel model, int clinicId, bool canSeeSealedReturns);
        Task<List<PatientBundleExportRow>> GetExportRows(PatientBundleSearchModel model, int clinicId, bool canSeeSealedReturns);
    }
}
