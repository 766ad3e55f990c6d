namespace HealthyPlusCore.Models.ClinicSection.ClinicConfig
{
    /// <summary>
    /// The clinic's third-party API settings (ClinicConfigTypeEnum.ThirdPartyAPIs).
    /// </summary>
    public class ThirdPartyConfig
    {
        public string? SMMControlAccessToken { get; set; }
        public string? SenderApiBaseUrl { get; set; }
    }
}
