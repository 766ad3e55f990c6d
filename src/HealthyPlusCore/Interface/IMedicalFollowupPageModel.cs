using HealthyPlusCore.Models.MedicalOperationSection;

namespace HealthyPlusCore.Interface
{
    /// <summary>
    /// A page model of a follow-up sheet, which carries the medical operation it details.
    /// </summary>
    public interface IMedicalFollowupPageModel
    {
        MedicalOperationViewModel MedicalOperation { get; set; }
    }
}
