/*
 * Carries the user name and password to give a doctor's login.
 */
namespace HealthyPlusCore.Models.MedicalStaffSection
{
    public class SetDoctorLoginCreditional
    {
        public int DoctorId { get; set; }
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
    }
}
