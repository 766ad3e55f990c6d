/*
 * Optional narrowing of a campaign audience by patient classification, operation, operation
 * category and months without activity.
 */
namespace ClinicModel.MarketingCampaignSection
{
    public class MarketingCampaignAudienceFilter
    {
        public List<int>? PatientClassificationList { get; set; }
        public List<int>? OperationList { get; set; }
        public List<int>? OperationCategoryList { get; set; }
        public int? InactiveMonths { get; set; }
    }
}
