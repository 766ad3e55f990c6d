/*
 * Declares lookups of a clinic's view model and its configuration by clinic id.
 */
using HealthyPlusCore.Models.ClinicSection;

namespace ClinicService.ClinicSection
{
    public interface IClinicService : IBaseService
    {
        Task<ClinicViewModel> GetById(int clinicId);
        Task<object> GetConfig(int clinicId);
    }
}
