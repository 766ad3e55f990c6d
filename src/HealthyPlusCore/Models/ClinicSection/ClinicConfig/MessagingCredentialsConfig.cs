namespace HealthyPlusCore.Models.ClinicSection.ClinicConfig
{
    /// <summary>
    /// The credentials one message is sent with: the SMM Control instance (a linked WhatsApp
    /// number) and its access token.
    /// </summary>
    public class MessagingCredentialsConfig
    {
        public string? SMMControlAccessToken { get; set; }
        public string? SMMControlInstanceId { get; set; }
    }
}
