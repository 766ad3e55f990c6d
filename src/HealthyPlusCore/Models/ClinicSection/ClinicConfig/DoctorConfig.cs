namespace HealthyPlusCore.Models.ClinicSection.ClinicConfig
{
    /// <summary>
    /// The clinic's doctor settings (the JSON of its Doctor ClinicConfig row).
    /// </summary>
    public class DoctorConfig
    {
        /// <summary>Doctors may have portal logins.</summary>
        public bool EnableLogin { get; set; }
        /// <summary>Doctors may be allowed to see patient numbers.</summary>
        public bool ShowPatientNumber { get; set; }
    }
}
