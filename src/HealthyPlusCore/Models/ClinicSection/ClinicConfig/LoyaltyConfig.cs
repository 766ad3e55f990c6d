namespace HealthyPlusCore.Models.ClinicSection.ClinicConfig
{
    /// <summary>
    /// The Loyalty settings block of a clinic.
    /// </summary>
    public class LoyaltyConfig
    {
        public bool EnableLoyalty { get; set; }
        /// <summary>Points earned per EGP paid, where the operation's category has no rate of its own.</summary>
        public float DefaultPointsPerEGP { get; set; }
        /// <summary>Points that buy one EGP when redeemed.</summary>
        public float PointsPerEGPToRedeem { get; set; }
        /// <summary>The locker whose cash book carries the redemptions.</summary>
        public int? RedemptionClinicLockerId { get; set; }
    }
}
