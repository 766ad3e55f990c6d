using HealthyPlusCore.Models;
using HealthyPlusCore.Models.PatientSection;

namespace HealthyPlusCommonHelper.PatientSection
{
    public interface IPatientCommonHelper
    {
        /// <summary>
        /// The clinic's patients that match the model's filters, newest first: one page (Skip,
        /// Take) and the number that match in all.
        /// </summary>
        Task<SearchResponseViewModel> Search(PatientSearchModel model, int clinicId);

        /// <summary>
        /// A patient's treatments one by one (Session) or the overview of the account (Account):
        /// what is due, what is paid and what remains. Null when the patient is not in the clinic.
        /// </summary>
        Task<object?> PatientSummary(PatientSummarySearchModel model, int clinicId);

        /// <summary>
        /// A random password of length letters and digits, for a login handed out once.
        /// </summary>
        string GenerateTempPassword(int length);
    }
}
