namespace HealthyPlusCore.Models.ClinicSection.ClinicConfig
{
    /// <summary>
    /// The clinic's patient settings (the JSON of its Patient ClinicConfig row).
    /// </summary>
    public class PatientConfig
    {
        /// <summary>Whether a patient's code may be edited by hand.</summary>
        public bool EnableEditCode { get; set; }
        /// <summary>Whether patients may be given logins to the patient app.</summary>
        public bool EnableLogin { get; set; }
    }
}
