namespace HealthyPlusCore.Models.ClinicSection.ClinicConfig
{
    /// <summary>
    /// The clinic's Marketing settings (ClinicConfigTypeEnum.Marketing); wins over ThirdPartyConfig
    /// where set.
    /// </summary>
    public class MarketingConfig
    {
        public string? SMMControlAccessToken { get; set; }
        public string? SenderApiBaseUrl { get; set; }
    }
}
