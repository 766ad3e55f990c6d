/*
 * Name, instance id and optional access token for starting a WhatsApp link.
 */
namespace ClinicModel.MarketingCampaignSection
{
    public class SmmWhatsAppLinkStartModel
    {
        public string? Name { get; set; }
        public string? InstanceId { get; set; }
        public string? AccessToken { get; set; }
    }
}
