namespace HealthyPlusCore.Enums
{
    /// <summary>
    /// Who a campaign reaches: every patient with a mobile (narrowed by the operation filter when
    /// it has one), the patients of chosen classifications, or those inactive for some months.
    /// </summary>
    public enum MarketingCampaignAudienceTypeEnum
    {
        AllPatients = 1,
        SelectedClassifications,
        SelectedInactiveMonths,
    }
}
