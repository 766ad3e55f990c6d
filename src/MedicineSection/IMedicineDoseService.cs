using ClinicModel.MedicineSection;
using HealthyPlusModel.MedicineSection;
using ClinicModel.OperationRecordSection;
using HealthyPlusModel.OperationRecordSection;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ClinicService.MedicineSection
{
    /// <summary>
    /// Service interface for medicine dose management operations.
    /// Inherits from IBaseBusinessService for standard CRUD and IBaseCommonHelper for shared IQueryable clinic filtering.
    /// </summary>
    public interface IMedicineDoseService : IBaseBusinessService<MedicineDose, MedicineDoseViewModel>
    {
        /// <summary>
        /// Searches medicine doses by name term, filtered by clinic and active status.
        /// </summary>
        /// <param name="q">Search term for medicine dose name</param>
        /// <param name="clinicId">The clinic identifier</param>
        /// <param name="clinicUserId">The clinic user identifier</param>
        /// <returns>List of matching medicine dose view models</returns>
        Task<List<MedicineDoseViewModel>> Search(string q, int clinicId, string clinicUserId);
    }
}
