/*
 * Contract for doctor operation times on the base business service, adding a search and two
 * overloads that compute a time for one doctor.
 */
using ClinicModel.MedicalStaffSection;
using HealthyPlusCore.Models;
using HealthyPlusModel.MedicalStaffSection;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ClinicService.MedicalStaffSection
{
    public interface IDoctorOperationTimeService : IBaseBusinessService<DoctorOperationTime, DoctorOperationTimeViewModel>
    {
        Task<SearchResponseViewModel> Search(DoctorOperationTimeSearchModel model, int clinicId, string clinicUserId);
        Task<int?> CalculateDoctorOperationTime(int operationId, int doctorId, int clinicId, string clinicUserId);
        /// <summary>
        /// Like the single-id overload, this one returns int?, so callers must handle null.
        /// </summary>
        Task<int?> CalculateDoctorOperationTime(List<int> operationList, int doctorId, int clinicId, string clinicUserId);
    }
}
