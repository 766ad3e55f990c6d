/*
 * Points earned per EGP for operations of one category, with an IsActive flag on the rate.
 */
namespace ClinicModel.LoyaltySection
{
    public class LoyaltyOperationCategoryRateViewModel
    {
        public int? LoyaltyOperationCategoryRateId { get; set; }
        public int OperationCategoryId { get; set; }
        public float PointsPerEGP { get; set; }
        public bool IsActive { get; set; }
    }
}
