namespace HealthyPlusModel.LoyaltySection
{
    /// <summary>
    /// Points earned per EGP paid for the operations of one category.
    /// </summary>
    public class LoyaltyOperationCategoryRate : BasicClinicUserTable
    {
        public int LoyaltyOperationCategoryRateId { get; set; }
        public int OperationCategoryId { get; set; }
        public float PointsPerEGP { get; set; }
        public bool IsActive { get; set; }
    }
}
