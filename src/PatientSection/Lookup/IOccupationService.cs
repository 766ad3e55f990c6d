using ClinicModel.PatientSection.Lookup;
using HealthyPlusModel.PatientSection.Lookup;

namespace ClinicService.PatientSection.Lookup
{
    /// <summary>
    /// The clinic's patients' occupations: list, add, edit and delete through the base service.
    /// </summary>
    public interface IOccupationService : IBaseBusinessService<Occupation, OccupationViewModel>
    {
    }
}
