/*
 * Generic read of a follow-up sheet. GetById passes the id, the operation type field that the
 * subclass sets and the clinic to IMedicalOperationCommonHelper.GetFollowup, which builds the page
 * model from the entity. Any exception is logged with the id and turned into null, so a caller
 * sees a failure the same way as a missing sheet.
 */
using AutoMapper;

using Chronicle.Services;

using HealthyPlusCommonHelper.MedicalOperationSection;

using HealthyPlusCore.Interface;

using HealthyPlusModel;
using HealthyPlusModel.MedicalOperationSection;

using Microsoft.AspNetCore.Http;

namespace ClinicService.MedicalOperationSection
{
    /// <summary>
    /// Shared base of the follow-up sheet services; the subclass sets the operation type in its
    /// constructor, and sheets are read only for operations of that type.
    /// </summary>
    public class BaseMedicalFollowupService<TEntity, TViewModel, TPageModel> : BaseMedicalService, IBaseMedicalFollowupService<TEntity, TViewModel, TPageModel>
        where TEntity : MedicalFollowupTable
        where TPageModel : class, IMedicalFollowupPageModel, new()
    {
        /// <summary>
        /// Kept here as well as handed to the base constructor, so GetById can call the helper
        /// directly.
        /// </summary>
        private readonly IMedicalOperationCommonHelper medicalOperationCommonHelper;

        public BaseMedicalFollowupService(HealthyPlusContext context, IExternalApiLoggingService externalLogService, IMapper mapper, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor, IMedicalOperationCommonHelper medicalOperationCommonHelper) : base(context, externalLogService, mapper, errorLogger, httpContextAccessor, medicalOperationCommonHelper)
        {
            this.medicalOperationCommonHelper = medicalOperationCommonHelper;
        }

        public async Task<TPageModel?> GetById(int id, int clinicId, string clinicUserId)
        {
            try
            {
                // type is read on each call, so it must be set in the subclass constructor before
                // any call.
                return await medicalOperationCommonHelper.GetFollowup<TEntity, TPageModel>(id, type, clinicId, false);
            }
            catch (Exception e)
            {
                // The error is logged against the requested id before null is returned.
                await LogError(e, id);
                return null;
            }
        }
    }
}
