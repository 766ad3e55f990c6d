using ClinicModel.MedicineSection;
using HealthyPlusModel.MedicineSection;
using ClinicModel.OperationRecordSection;
using HealthyPlusModel.OperationRecordSection;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ClinicService.MedicineSection
{
    /// <summary>
    /// Service interface for medicine management operations.
    /// </summary>
    public interface IMedicineService
    {
        /// <summary>
        /// Searches medicines by concatenated name/scienceName/activeIngredient/package/company,
        /// filtered by clinic and medicine type, optionally including a set of IDs.
        /// </summary>
        /// <param name="term">Search term</param>
        /// <param name="includeIds">Comma-separated medicine IDs that MUST be included even if not matching the term</param>
        /// <param name="clinicId">The clinic identifier</param>
        /// <param name="clinicUserId">The clinic user identifier</param>
        /// <returns>List of matching medicine objects</returns>
        Task<object> SearchByTerm(string term, string includeIds, int clinicId, string clinicUserId);
    }
}
