namespace HealthyPlusCore.Models.MedicalStaffSection
{
    /// <summary>
    /// One row of the doctors' login credentials export.
    /// </summary>
    public class DoctorLoginReport
    {
        public string DoctorName { get; set; } = "";
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
    }
}
