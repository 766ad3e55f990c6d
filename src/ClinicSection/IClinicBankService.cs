using ClinicModel.ClinicSection;
using HealthyPlusModel.ClinicSection;

namespace ClinicService.ClinicSection
{
    /// <summary>
    /// The clinic's bank accounts: list, add, edit and delete through the base service.
    /// </summary>
    public interface IClinicBankService : IBaseBusinessService<ClinicBank, ClinicBankViewModel>
    {
    }
}
