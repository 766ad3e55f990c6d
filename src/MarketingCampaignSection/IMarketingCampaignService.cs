/*
 * Contract for marketing campaigns: search, read, audience preview, launch, pause, resume, cancel,
 * message search, logs, and a cancellable pass over due messages. Every call except that pass
 * takes a clinic id and a clinic user id.
 */
using ClinicModel.MarketingCampaignSection;
using HealthyPlusCore.Models;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ClinicService.MarketingCampaignSection
{
    public interface IMarketingCampaignService
    {
        Task<SearchResponseViewModel> Search(MarketingCampaignSearchModel model, int clinicId, string clinicUserId);
        Task<MarketingCampaignViewModel> GetById(int id, int clinicId, string clinicUserId);
        /// <summary>
        /// Returns only an int count, not the audience records.
        /// </summary>
        Task<int> PreviewAudience(MarketingCampaignPreviewModel model, int clinicId, string clinicUserId);
        Task<MarketingCampaignViewModel> Launch(MarketingCampaignLaunchModel model, int clinicId, string clinicUserId);
        /// <summary>
        /// Pause, Resume and Cancel take just the campaign id and report their outcome as a bool.
        /// </summary>
        Task<bool> Pause(int id, int clinicId, string clinicUserId);
        Task<bool> Resume(int id, int clinicId, string clinicUserId);
        Task<bool> Cancel(int id, int clinicId, string clinicUserId);
        Task<SearchResponseViewModel> SearchMessages(MarketingCampaignMessageSearchModel model, int clinicId, string clinicUserId);
        Task<List<MarketingCampaignLogViewModel>> GetLogs(int marketingCampaignId, int clinicId, string clinicUserId);
        Task ProcessDueMessagesAsync(CancellationToken cancellationToken);
    }
}
