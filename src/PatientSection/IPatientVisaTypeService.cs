using ClinicModel.PatientSection;
using HealthyPlusModel.PatientSection;

namespace ClinicService.PatientSection
{
    /// <summary>
    /// The card ("visa") payment types patients pay with: list, add, edit and delete through the
    /// base service.
    /// </summary>
    public interface IPatientVisaTypeService : IBaseBusinessService<PatientVisaType, PatientVisaTypeViewModel>
    {
    }
}
