/*
 * Sender identity used to check a WhatsApp link; InstanceId defaults to empty.
 */
namespace ClinicModel.MarketingCampaignSection
{
    public class SmmWhatsAppLinkStatusModel
    {
        public string? Name { get; set; }
        public string InstanceId { get; set; } = "";
        public string? AccessToken { get; set; }
    }
}
