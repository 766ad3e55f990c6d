/*
 * Result of a WhatsApp link step: instance id, QR code as base64 text, status, message and access
 * token.
 */
namespace ClinicModel.MarketingCampaignSection
{
    public class SmmWhatsAppLinkViewModel
    {
        public string? InstanceId { get; set; }
        public string? QrCodeBase64 { get; set; }
        /// <summary>
        /// waiting, connected or error.
        /// </summary>
        public string? Status { get; set; }
        public string? Message { get; set; }
        public string? AccessToken { get; set; }
    }
}
