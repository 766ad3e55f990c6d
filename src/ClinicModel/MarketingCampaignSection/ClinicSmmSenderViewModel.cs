namespace ClinicModel.MarketingCampaignSection
{
    public class ClinicSmmSenderViewModel
    {
        public int ClinicSmmSenderId { get; set; }
        public string Name { get; set; } = "";
        public string InstanceId { get; set; } = "";
        public string? AccessToken { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// connected, waiting, disconnected or unknown; filled by the list and the status refresh.
        /// </summary>
        public string? WhatsAppConnectionStatus { get; set; }
        public string? WhatsAppConnectionMessage { get; set; }
    }
}
