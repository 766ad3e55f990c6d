using ClinicModel.MedicalStaffSection;
using HealthyPlusCore.Models;

namespace HealthyPlusCommonHelper.MedicalStaffSection
{
    public interface IDoctorCommonHelper
    {
        /// <summary>
        /// The clinic's doctors that match the model's filters, by name: one page (Skip, Take) and
        /// the number that match in all. activeOnly and withLoginOnly narrow it to active doctors
        /// and doctors with a login; a restricted user sees only their doctor; whether a doctor
        /// sees patient numbers is shown only when showPatientNumber.
        /// </summary>
        Task<SearchResponseViewModel> Search(DoctorSearchModel model, int clinicId, bool activeOnly, bool withLoginOnly, int? restrictedDoctorId, bool showPatientNumber);

        /// <summary>
        /// Up to 20 doctors, by name, whose name, code or mobile holds term, after the doctors of
        /// includeIds (comma-separated ids); for pick lists.
        /// </summary>
        Task<object> SearchByTerm(string term, string includeIds, int clinicId, bool activeOnly, int? restrictedDoctorId);
    }
}
