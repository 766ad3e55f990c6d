using ClinicModel.TuningSection;
using HealthyPlusModel.TuningSection;

namespace ClinicService.TuningSection
{
    /// <summary>
    /// Lists every HeardAboutUs row; the same for every clinic.
    /// </summary>
    public interface IHeardAboutUsService : IBaseSystemLookupService<HeardAboutUs, HeardAboutUsViewModel>
    {
    }
}
