using ClinicModel.TuningSection;
using HealthyPlusModel.TuningSection;

namespace ClinicService.TuningSection
{
    /// <summary>
    /// Lists every Country row; the same for every clinic.
    /// </summary>
    public interface ICountryService : IBaseSystemLookupService<Country, CountryViewModel>
    {
    }
}
