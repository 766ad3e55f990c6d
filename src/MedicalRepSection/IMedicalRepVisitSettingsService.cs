using ClinicModel.MedicalRepSection;
using System.Threading.Tasks;

namespace ClinicService.MedicalRepSection
{
    /// <summary>
    /// Service for managing medical rep visit settings at the clinic level.
    /// </summary>
    public interface IMedicalRepVisitSettingsService
    {
        /// <summary>
        /// Gets the medical rep visit settings for the clinic.
        /// </summary>
        Task<MedicalRepVisitSettingsViewModel> GetSettings(int clinicId, string clinicUserId);

        /// <summary>
        /// Saves the medical rep visit settings (insert or update).
        /// </summary>
        Task<MedicalRepVisitSettingsViewModel> SaveSettings(MedicalRepVisitSettingsViewModel model, int clinicId, string clinicUserId);
    }
}
