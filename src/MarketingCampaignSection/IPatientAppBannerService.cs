using ClinicModel.MarketingCampaignSection;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ClinicService.MarketingCampaignSection
{
    /// <summary>
    /// Manages the promotional banner shown in the patient-app Offers page.
    /// The banner is "built" from a non-archived, non-deleted marketing
    /// campaign of type AppPromotion that is currently in the Active status.
    /// </summary>
    public interface IPatientAppBannerService
    {
        /// <summary>
        /// Banner editing for the patient-app Offers page; what is shown depends on the campaign
        /// rules described above.
        /// </summary>
        Task<List<PatientAppBannerViewModel>> GetAll(int clinicId, string clinicUserId);
        Task<PatientAppBannerViewModel> Insert(PatientAppBannerViewModel model, int clinicId, string clinicUserId);
        Task<PatientAppBannerViewModel> Edit(PatientAppBannerViewModel model, int clinicId, string clinicUserId);
        /// <summary>
        /// Returns false when the banner was not removed.
        /// </summary>
        Task<bool> Delete(int id, int clinicId, string clinicUserId);
    }
}
