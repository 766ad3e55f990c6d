using ClinicModel.MedicalStaffSection;
using HealthyPlusCore.Models;
using HealthyPlusModel.MedicalStaffSection;
using HealthyPlusCore.Models.MedicalStaffSection;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ClinicService.MedicalStaffSection
{
    /// <summary>
    /// Service interface for managing doctors including profile and login management.
    /// Inherits from IBaseBusinessService for standard CRUD and IBaseCommonHelper for shared IQueryable clinic filtering.
    /// </summary>
    public interface IDoctorService : IBaseBusinessService<Doctor, DoctorViewModel>
    {
        /// <summary>
        /// Searches doctors with dynamic filtering by name, specialization, status, and login state
        /// </summary>
        /// <param name="model">Search criteria</param>
        /// <param name="clinicId">The clinic identifier</param>
        /// <param name="clinicUserId">The clinic user identifier</param>
        /// <returns>Search response with paginated results</returns>
        Task<SearchResponseViewModel> Search(DoctorSearchModel model, int clinicId, string clinicUserId);

        /// <summary>
        /// Searches doctors by name term with optional additional IDs
        /// </summary>
        /// <param name="term">Search term for doctor name</param>
        /// <param name="includeIds">Comma-separated doctor IDs to always include (e.g. for preloading selected items)</param>
        /// <param name="clinicId">The clinic identifier</param>
        /// <param name="clinicUserId">The clinic user identifier</param>
        /// <returns>Anonymous list of matching doctors</returns>
        Task<object> SearchByTerm(string term, string includeIds, int clinicId, string clinicUserId);

        /// <summary>
        /// Toggles doctor patient number visibility between active/inactive status
        /// </summary>
        /// <param name="doctorId">Doctor identifier</param>
        /// <param name="clinicId">The clinic identifier</param>
        /// <param name="clinicUserId">The clinic user identifier</param>
        /// <returns>True if operation succeeded</returns>
        Task<bool> ToggelDoctorToShowPatientNumber(int doctorId, int clinicId, string clinicUserId);

        /// <summary>
        /// Creates login credentials for a doctor, enabling portal/app access
        /// </summary>
        /// <param name="model">Login credential data</param>
        /// <param name="clinicId">The clinic identifier</param>
        /// <param name="clinicUserId">The clinic user identifier</param>
        /// <returns>True if credentials created successfully</returns>
        Task<bool> SetLoginCreditional(SetDoctorLoginCreditional model, int clinicId, string clinicUserId);

        /// <summary>
        /// Changes a doctor's password
        /// </summary>
        /// <param name="model">Password change data</param>
        /// <param name="clinicId">The clinic identifier</param>
        /// <param name="clinicUserId">The clinic user identifier</param>
        /// <returns>True if password changed successfully</returns>
        Task<bool> ChangePassword(ChangeDoctorLoginCreditional model, int clinicId, string clinicUserId);

        /// <summary>
        /// Deletes a doctor's linked ApplicationUser including nav entity links and roles, and sets doctor HasLogin to false.
        /// </summary>
        /// <param name="doctorId">Doctor identifier</param>
        /// <param name="clinicId">The clinic identifier</param>
        /// <param name="clinicUserId">The clinic user identifier</param>
        /// <returns>True if deleted successfully</returns>
        Task<bool> DeleteDoctorUser(int doctorId, int clinicId, string clinicUserId);

        /// <summary>
        /// Inserts a list of doctors in a single batch operation.
        /// </summary>
        /// <param name="list">List of doctor view models to insert</param>
        /// <param name="clinicId">The clinic identifier</param>
        /// <param name="clinicUserId">The clinic user identifier</param>
        /// <returns>True if all items were inserted successfully</returns>
        Task<bool> InsertList(List<DoctorViewModel> list, int clinicId, string clinicUserId);

        /// <summary>
        /// Exports an HTML report of doctors who have login, with username and password for staff printing/sharing.
        /// </summary>
        /// <param name="model">Filter criteria (search text, specialization)</param>
        /// <param name="clinicId">The clinic identifier</param>
        /// <param name="clinicUserId">The clinic user identifier</param>
        /// <param name="lang">Language code ("ar", "en", or empty for WelvodorLangauge cookie)</param>
        /// <returns>Relative server file path to the generated HTML report</returns>
        Task<string> ExportDoctorsLoginCredentials(DoctorSearchModel model, int clinicId, string clinicUserId, string lang);
    }
}
