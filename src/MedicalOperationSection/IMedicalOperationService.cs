using HealthyPlusCore.Models;
using HealthyPlusCore.Models.MedicalOperationSection;
using System.Threading.Tasks;

namespace ClinicService.MedicalOperationSection
{
    /// <summary>
    /// Service for managing medical operation search and searching operations.
    /// Inherits from IBaseCommonHelper for shared IQueryable clinic filtering
    /// </summary>
    public interface IMedicalOperationService : IBaseService
    {
        /// <summary>
        /// Search for medical operations by type with dynamic filtering
        /// </summary>
        /// <param name="model">The search model containing filter criteria including type, name, category</param>
        /// <param name="clinicId">The clinic identifier</param>
        /// <param name="clinicUserId">The clinic user identifier</param>
        /// <returns>Search response with paginated results and metadata</returns>
        Task<SearchResponseViewModel> Search(MedicalOperationSearchModel model, int clinicId, string clinicUserId);

        /// <summary>
        /// Search for medical operations by name term
        /// </summary>
        /// <param name="model">The suggest search model containing the term and search parameters</param>
        /// <param name="clinicId">The clinic identifier</param>
        /// <param name="clinicUserId">The clinic user identifier</param>
        /// <returns>Search response with paginated results and metadata</returns>
        Task<SearchResponseViewModel> SuggestByTerm(SuggestSearchModel model, int clinicId, string clinicUserId);

        /// <summary>
        /// Checks whether a patient has valid previous records of a given medical operation type.
        /// Routes to the corresponding follow-up service based on the type value:
        /// (1) CosmeticProcedure, (2) Laser, or returns false for unknown types.
        /// </summary>
        /// <param name="type">Operation type as integer: 1 = CosmeticProcedure, 2 = Laser</param>
        /// <param name="patientId">The patient identifier</param>
        /// <param name="clinicId">The clinic identifier</param>
        /// <param name="clinicUserId">The clinic user identifier</param>
        /// <returns>An anonymous object containing count and hasRecords</returns>
        Task<object> CheckPreviousMedicalOperation(int type, int patientId, int clinicId, string clinicUserId);

        /// <summary>
        /// Parses a free-text clinical note using the configured LLM (OpenAI-compatible)
        /// and maps it to the structured Laser and Cosmetic Procedure fields.
        /// Does NOT save anything – the caller merges the result into the page model.
        /// </summary>
        Task<ParseClinicalNoteResult> ParseClinicalNote(ParseClinicalNoteRequest model, int clinicId, string clinicUserId);
    }
}
