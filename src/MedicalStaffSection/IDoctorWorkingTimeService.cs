/*
 * Contract for doctor working times: the base business-service operations plus one search scoped
 * by clinic and clinic user.
 */
using ClinicModel.MedicalStaffSection;
using HealthyPlusCore.Models;
using HealthyPlusModel.MedicalStaffSection;
using System.Threading.Tasks;

namespace ClinicService.MedicalStaffSection
{
    public interface IDoctorWorkingTimeService : IBaseBusinessService<DoctorWorkingTime, DoctorWorkingTimeViewModel>
    {
        Task<SearchResponseViewModel> Search(DoctorWorkingTimeSearchModel model, int clinicId, string clinicUserId);
    }
}
