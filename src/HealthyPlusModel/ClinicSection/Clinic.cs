namespace HealthyPlusModel.ClinicSection
{
    public class Clinic
    {
        public int ClinicId { get; set; }
        public string Name { get; set; } = "";
        /// <summary>The clinic's logo as Base64, optionally as a data URL.</summary>
        public string? Logo { get; set; }
        public string? Mobile { get; set; }
        public bool IsActive { get; set; }
        public int? ClinicGroupId { get; set; }
        public ClinicGroup? ClinicGroup { get; set; }
    }
}
