using HealthyPlusCore.Enums;

namespace HealthyPlusModel.ClinicSection
{
    /// <summary>
    /// One JSON settings block of a clinic.
    /// </summary>
    public class ClinicConfig
    {
        public int ClinicConfigId { get; set; }
        public int ClinicId { get; set; }
        public ClinicConfigTypeEnum ConfigId { get; set; }
        public string? ConfigJson { get; set; }
    }
}
