/*
 * Holds the laser-session details of one medical operation: device, treated area, fluence, spot
 * size, pulse count and notes.
 */
namespace HealthyPlusModel.MedicalOperationSection.CosmeticSection
{
    public class MP_Laser : MedicalFollowupTable
    {
        public int MP_LaserId { get; set; }
        public int? DeviceId { get; set; }
        public string? TreatmentArea { get; set; }
        /// <summary>J/cm².</summary>
        public double? Fluence { get; set; }
        /// <summary>mm.</summary>
        public int? SpotSize { get; set; }
        /// <summary>
        /// A whole, optional number of pulses.
        /// </summary>
        public int? PulseCount { get; set; }
        public string? Notes { get; set; }
    }
}
