using ClinicModel.PatientSection.Lookup;
using HealthyPlusModel.PatientSection.Lookup;

namespace ClinicService.PatientSection.Lookup
{
    /// <summary>
    /// The clinic's patient classifications: list, add, edit and delete through the base service.
    /// </summary>
    public interface IPatientClassificationService : IBaseBusinessService<PatientClassification, PatientClassificationViewModel>
    {
    }
}
