using HealthyPlusCore.Interface;

namespace HealthyPlusCore.Models.MedicalOperationSection.CosmeticSection
{
    /// <summary>
    /// A laser sheet: its medical operation and the laser details.
    /// </summary>
    public class MP_LaserPageModel : MP_LaserViewModel, IMedicalFollowupPageModel
    {
        public MedicalOperationViewModel MedicalOperation { get; set; } = new();
    }
}
