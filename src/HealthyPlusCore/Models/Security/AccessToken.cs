namespace HealthyPlusCore.Models.Security
{
    /// <summary>
    /// The signed access token with what the client needs after sign-in: the user's profile,
    /// menu, permissions, settings and the branches, rooms, lockers and stores the user works in.
    /// </summary>
    public class AccessToken
    {
        public string Token { get; set; } = "";
        public DateTime Expiration { get; set; }
        public RefreshTokenDto? Refresh { get; set; }
        public object? Profile { get; set; }
        public object? Branches { get; set; }
        public object? Lockers { get; set; }
        public object? Menu { get; set; }
        public object? Config { get; set; }
        public object? ClinicUserMedicalOperationTypes { get; set; }
        public object? UserPermissions { get; set; }
        public object? Stocks { get; set; }
        public object? ClinicUserConfig { get; set; }
        public object? Rooms { get; set; }
        public string? ClinicName { get; set; }
        public object? ClinicGroup { get; set; }
        public object? SisterClinics { get; set; }
    }
}
