using HealthyPlusCore.Interface;
using HealthyPlusCore.Models.MedicalOperationSection;
using HealthyPlusCore.Models.MedicalOperationSection.CosmeticSection;
using HealthyPlusModel.MedicalOperationSection.CosmeticSection;
using System.Threading.Tasks;

namespace ClinicService.MedicalOperationSection.CosmeticSection
{
    /// <summary>
    /// Service contract for Laser follow-up operations.
    /// Laser IDs are user-provided (e.g. "55-3"), so all by-id lookups
    /// use the business ID, not the database identity ID.
    ///
    /// Stateless – no instance mutable state is shared across requests.
    /// ClinicId and ClinicUserId are received per-call from DI middleware headers,
    /// never stored as fields.
    /// </summary>
    public interface IMP_LaserService : IBaseMedicalFollowupService<
        MP_Laser,
        MP_LaserViewModel,
        MP_LaserPageModel>
    {
        /// <summary>
        /// Retrieves a laser by its business ID and returns all related data
        /// including treatment area doses, laser devices, eyes, and media.
        /// </summary>
        /// <param name="id">The business ID of the laser</param>
        /// <param name="clinicId">The clinic identifier injected from middleware header</param>
        /// <param name="clinicUserId">The clinic user identifier injected from middleware header</param>
        /// <returns>An anonymous object with main data and all related lookup lists</returns>
        Task<object> View(int id, int clinicId, string clinicUserId);

        /// <summary>
        /// Retrieves the laser record of a patient.
        /// </summary>
        /// <param name="patientId">The patient identifier</param>
        /// <param name="clinicId">The clinic identifier injected from middleware header</param>
        /// <param name="clinicUserId">The clinic user identifier injected from middleware header</param>
        Task<MP_LaserPageModel> GetByPatientId(int patientId, int clinicId, string clinicUserId);

        /// <summary>
        /// Edits an existing laser record by its business ID.
        /// </summary>
        Task<MP_LaserPageModel> Edit(MP_LaserPageModel model, int clinicId, string clinicUserId);
    }
}
