/*
 * Existing sender id with the instance id and access token used to relink it.
 */
namespace ClinicModel.MarketingCampaignSection
{
    public class SmmWhatsAppRelinkModel
    {
        public int ClinicSmmSenderId { get; set; }
        public string? InstanceId { get; set; }
        public string? AccessToken { get; set; }
    }
}
