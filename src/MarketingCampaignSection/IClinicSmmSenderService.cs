/*
 * Contract for a clinic's SMM sender records: list, read, insert, edit, delete and refresh
 * connection status, plus WhatsApp linking and rating reads. The start, refresh-QR, check and
 * relink calls return SmmWhatsAppLinkViewModel link state. The two complete calls return a
 * ClinicSmmSenderViewModel record instead. QR refresh goes by instance id, while the check and
 * complete calls take a status model. Every call is scoped by clinic id and clinic user id.
 */
using ClinicModel.MarketingCampaignSection;
using HealthyPlusPost.SMMControl;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ClinicService.MarketingCampaignSection
{
    public interface IClinicSmmSenderService
    {
        Task<List<ClinicSmmSenderViewModel>> GetAll(int clinicId, string clinicUserId);
        Task<ClinicSmmSenderViewModel> RefreshConnectionStatus(int id, int clinicId, string clinicUserId);
        Task<ClinicSmmSenderViewModel> GetById(int id, int clinicId, string clinicUserId);
        Task<ClinicSmmSenderViewModel> Insert(ClinicSmmSenderViewModel model, int clinicId, string clinicUserId);
        Task<ClinicSmmSenderViewModel> Edit(ClinicSmmSenderViewModel model, int clinicId, string clinicUserId);
        /// <summary>
        /// Delete reports its outcome as a bool, not as the removed record.
        /// </summary>
        Task<bool> Delete(int id, int clinicId, string clinicUserId);

        // ── One-click WhatsApp linking (SMM create-instance-and-pair) ──
        Task<SmmWhatsAppLinkViewModel> StartWhatsAppLink(SmmWhatsAppLinkStartModel model, int clinicId, string clinicUserId);
        Task<SmmWhatsAppLinkViewModel> RefreshWhatsAppQr(string instanceId, int clinicId, string clinicUserId);
        Task<SmmWhatsAppLinkViewModel> CheckWhatsAppLink(SmmWhatsAppLinkStatusModel model, int clinicId, string clinicUserId);
        Task<ClinicSmmSenderViewModel> CompleteWhatsAppLink(SmmWhatsAppLinkStatusModel model, int clinicId, string clinicUserId);
        Task<SmmWhatsAppLinkViewModel> RelinkWhatsApp(SmmWhatsAppRelinkModel model, int clinicId, string clinicUserId);
        Task<ClinicSmmSenderViewModel> CompleteWhatsAppRelink(SmmWhatsAppRelinkModel model, int clinicId, string clinicUserId);

        Task<RatingStatsResult> GetRatingStats(int clinicId, string clinicUserId);
        Task<List<RatingItemResult>> GetRatings(int clinicId, string clinicUserId);
    }
}
