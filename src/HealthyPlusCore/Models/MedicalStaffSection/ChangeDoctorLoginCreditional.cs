/*
 * Names the doctor whose login password is replaced by NewPassword.
 */
namespace HealthyPlusCore.Models.MedicalStaffSection
{
    public class ChangeDoctorLoginCreditional
    {
        public int DoctorId { get; set; }
        public string NewPassword { get; set; } = "";
    }
}
