/*
 * A refresh token, as returned in AccessToken.Refresh, with the UTC time it expires.
 */
namespace HealthyPlusCore.Models.Security
{
    public class RefreshTokenDto
    {
        public string Token { get; set; } = "";
        public DateTime ExpiresUtc { get; set; }
    }
}
