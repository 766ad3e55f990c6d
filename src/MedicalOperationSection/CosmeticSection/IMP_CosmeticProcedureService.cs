using HealthyPlusCore.Interface;
using HealthyPlusCore.Models.MedicalOperationSection;
using HealthyPlusCore.Models.MedicalOperationSection.CosmeticSection;
using HealthyPlusModel.MedicalOperationSection.CosmeticSection;
using System.Threading.Tasks;

namespace ClinicService.MedicalOperationSection.CosmeticSection
{
    /// <summary>
    /// Service contract for CosmeticProcedure follow-up operations.
    /// CosmeticProcedure IDs are user-provided (e.g. "55-2"), so all by-id lookups
    /// use the business ID, not the database identity ID.
    ///
    /// Stateless – no instance mutable state is shared across requests.
    /// ClinicId and ClinicUserId are received per-call from DI middleware headers,
    /// never stored as fields.
    /// </summary>
    public interface IMP_CosmeticProcedureService : IBaseMedicalFollowupService<
        MP_CosmeticProcedureFollowup,
        CosmeticProcedureFollowupViewModel,
        MP_CosmeticProcedurePageModel>
    {
        /// <summary>
        /// Retrieves a cosmetic procedure by its business ID and returns all related data
        /// including current procedure types, procedure types history, body areas, doctors, and media.
        /// </summary>
        /// <param name="id">The business ID of the cosmetic procedure</param>
        /// <param name="clinicId">The clinic identifier injected from middleware header</param>
        /// <param name="clinicUserId">The clinic user identifier injected from middleware header</param>
        /// <returns>An anonymous object with main data and all related lookup lists</returns>
        Task<object> View(int id, int clinicId, string clinicUserId);

        /// <summary>
        /// Edits an existing cosmetic procedure by its business ID.
        /// </summary>
        Task<MP_CosmeticProcedurePageModel> Edit(MP_CosmeticProcedurePageModel model, int clinicId, string clinicUserId);
    }
}
