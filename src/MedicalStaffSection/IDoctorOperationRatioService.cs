/*
 * Contract for doctor operation ratios on the base business service: a search, a ratio update per
 * operation record, and a list of operation record ids.
 */
using ClinicModel.MedicalStaffSection;
using HealthyPlusCore.Models;
using HealthyPlusModel.MedicalStaffSection;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ClinicService.MedicalStaffSection
{
    public interface IDoctorOperationRatioService : IBaseBusinessService<DoctorOperationRatio, DoctorOperationRatioViewModel>
    {
        Task<SearchResponseViewModel> Search(DoctorOperationRatioSearchModel model, int clinicId, string clinicUserId);
        Task<bool> UpdateDoctorRatio(int operationRecordId, int clinicId, string clinicUserId);
        /// <summary>
        /// Takes only a clinic id, with no clinic user id.
        /// </summary>
        Task<List<int>> GetAllOperationRecordIds(int clinicId);
    }
}
