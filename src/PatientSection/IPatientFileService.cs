/*
 * Declares patient file operations: the base business service plus a search that takes a clinic
 * and user.
 */
using ClinicModel.PatientSection;
using HealthyPlusCore.Models;
using HealthyPlusCore.Models.PatientSection;
using HealthyPlusModel.PatientSection;

namespace ClinicService.PatientSection;

public interface IPatientFileService : IBaseBusinessService<PatientFile, PatientFileViewModel>
{
    /// <summary>
    /// The search result is nullable, so callers must handle a null response.
    /// </summary>
    Task<SearchResponseViewModel?> Search(PatientFileSearchModel model, int clinicId, string clinicUserId);
}
