using HealthyPlusCore.Models.MedicalOperationSection;
using HealthyPlusModel.MedicalOperationSection;

namespace ClinicService.MedicalOperationSection
{
    /// <summary>
    /// Lists every medical operation type; the same for every clinic.
    /// </summary>
    public interface IMedicalOperationTypeService : IBaseSystemLookupService<MedicalOperationType, MedicalOperationTypeViewModel>
    {
    }
}
