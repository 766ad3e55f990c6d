namespace HealthyPlusCore.Models.Security
{
    /// <summary>
    /// The result of checking a user name and password; User holds the user's profile.
    /// </summary>
    public class IsValidUserModel
    {
        public bool IsValidUser { get; set; }
        public string UserId { get; set; } = "";
        public int ClinicId { get; set; }
        public object? User { get; set; }
    }
}
