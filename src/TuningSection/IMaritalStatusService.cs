using ClinicModel.TuningSection;
using HealthyPlusModel.TuningSection;

namespace ClinicService.TuningSection
{
    /// <summary>
    /// Lists every MaritalStatus row; the same for every clinic.
    /// </summary>
    public interface IMaritalStatusService : IBaseSystemLookupService<MaritalStatus, MaritalStatusViewModel>
    {
    }
}
