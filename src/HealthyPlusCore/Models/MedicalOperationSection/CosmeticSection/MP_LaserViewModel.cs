/*
 * Holds the settings of one laser session: device, treatment area, fluence, spot size, pulse count
 * and notes, all optional; MP_LaserPageModel adds its medical operation.
 */
namespace HealthyPlusCore.Models.MedicalOperationSection.CosmeticSection
{
    public class MP_LaserViewModel
    {
        public int? DeviceId { get; set; }
        public string? TreatmentArea { get; set; }
        public double? Fluence { get; set; }
        public int? SpotSize { get; set; }
        public int? PulseCount { get; set; }
        public string? Notes { get; set; }
    }
}
