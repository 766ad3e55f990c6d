using ClinicModel.PatientSection.Lookup;
using HealthyPlusModel.PatientSection.Lookup;

namespace ClinicService.PatientSection.Lookup
{
    /// <summary>
    /// The clinic's surnames (family names): list, add, edit and delete through the base service.
    /// </summary>
    public interface ISurnameService : IBaseBusinessService<Surname, SurnameViewModel>
    {
    }
}
