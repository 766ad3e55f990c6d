/*
 * Carries the user name and password to give a patient's login.
 */
namespace HealthyPlusCore.Models.PatientSection
{
    public class SetPatientLoginCreditional
    {
        public int PatientId { get; set; }
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
    }
}
