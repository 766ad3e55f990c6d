namespace HealthyPlusCore.Models.Security
{
    /// <summary>
    /// The sign-in result: the token when IsAuthenticated, otherwise the reason in Message (if any).
    /// </summary>
    public class IsAuthenticatedModel
    {
        public bool IsAuthenticated { get; set; }
        public string? Message { get; set; }
        public IsValidUserModel IsValidUserModel { get; set; } = new();
        public AccessToken? AccessToken { get; set; }
    }
}
