namespace HealthyPlusModel.MarketingCampaignSection
{
    /// <summary>
    /// A WhatsApp number of the clinic, linked through an SMM Control instance.
    /// </summary>
    public class ClinicSmmSender : BasicClinicUserTable
    {
        public int ClinicSmmSenderId { get; set; }
        public string Name { get; set; } = "";
        public string InstanceId { get; set; } = "";
        public string? AccessToken { get; set; }
        public bool IsActive { get; set; }
    }
}
