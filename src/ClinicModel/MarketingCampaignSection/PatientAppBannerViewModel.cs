/*
 * Banner shown in the patient app: image URL, title and subtitle, an optional in-app route or
 * external link, a display order, and an active flag.
 */
namespace ClinicModel.MarketingCampaignSection
{
    public class PatientAppBannerViewModel
    {
        public int PatientAppBannerId { get; set; }
        public string? BannerUrl { get; set; }
        public string? Title { get; set; }
        public string? Subtitle { get; set; }
        public string? ActionRoute { get; set; }
        public string? ActionLink { get; set; }
        public int DisplayOrder { get; set; }
        public bool IsActive { get; set; }
    }
}
