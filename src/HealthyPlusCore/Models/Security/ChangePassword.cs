/*
 * Carries the current password and the new password for a password change.
 */
namespace HealthyPlusCore.Models.Security
{
    public class ChangePassword
    {
        public string OldPassword { get; set; } = "";
        public string NewPassword { get; set; } = "";
    }
}
