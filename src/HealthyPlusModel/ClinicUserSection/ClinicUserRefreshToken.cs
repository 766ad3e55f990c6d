namespace HealthyPlusModel.ClinicUserSection
{
    /// <summary>
    /// A refresh token handed out at sign-in; it can be exchanged until ExpiresUtc.
    /// </summary>
    public class ClinicUserRefreshToken
    {
        public string Id { get; set; } = "";
        public string ClinicUserId { get; set; } = "";
        public string Token { get; set; } = "";
        public DateTime IssuedUtc { get; set; }
        public DateTime ExpiresUtc { get; set; }
    }
}
