/*
 * Names the patient whose login password becomes NewPassword.
 */
namespace HealthyPlusCore.Models.PatientSection
{
    public class ChangePatientLoginCreditional
    {
        public int PatientId { get; set; }
        public string NewPassword { get; set; } = "";
    }
}
