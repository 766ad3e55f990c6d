namespace HealthyPlusModel.ClinicSection
{
    /// <summary>
    /// JSON settings of one payment-gateway account of a clinic.
    /// </summary>
    public class KashierConfig
    {
        public int KashierConfigId { get; set; }
        public int ClinicId { get; set; }
        public string? ConfigJson { get; set; }
    }
}
