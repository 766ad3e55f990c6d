namespace HealthyPlusCore.Models.Security
{
    /// <summary>
    /// The user name and password a clinic user signs in with.
    /// </summary>
    public class TokenRequest
    {
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
    }
}
