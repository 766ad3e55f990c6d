using ClinicModel.PatientSection.Lookup;
using HealthyPlusModel.PatientSection.Lookup;

namespace ClinicService.PatientSection.Lookup
{
    /// <summary>
    /// The clinic's contract and insurance companies: list, add, edit and delete through the base service.
    /// </summary>
    public interface ICompanyService : IBaseBusinessService<Company, CompanyViewModel>
    {
    }
}
