using ClinicModel.TuningSection;
using HealthyPlusModel.TuningSection;

namespace ClinicService.TuningSection
{
    /// <summary>
    /// Lists every BloodType row; the same for every clinic.
    /// </summary>
    public interface IBloodTypeService : IBaseSystemLookupService<BloodType, BloodTypeViewModel>
    {
    }
}
