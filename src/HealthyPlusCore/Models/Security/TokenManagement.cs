namespace HealthyPlusCore.Models.Security
{
    /// <summary>
    /// How sign-in tokens are signed and how long they last; the host sets these options.
    /// </summary>
    public class TokenManagement
    {
        /// <summary>HMAC-SHA256 key; at least 32 characters.</summary>
        public string? Secret { get; set; }
        public string? Issuer { get; set; }
        /// <summary>Days an access token lasts.</summary>
        public int AccessExpiration { get; set; }
        /// <summary>Days a refresh token lasts.</summary>
        public int RefreshExpiration { get; set; }
    }
}
