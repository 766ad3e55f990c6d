using HealthyPlusCore.Interface;

namespace HealthyPlusCore.Models.MedicalOperationSection.CosmeticSection
{
    /// <summary>
    /// A cosmetic procedure sheet: its medical operation and the procedure details.
    /// </summary>
    public class MP_CosmeticProcedurePageModel : CosmeticProcedureFollowupViewModel, IMedicalFollowupPageModel
    {
        public MedicalOperationViewModel MedicalOperation { get; set; } = new();
    }
}
