namespace ClinicModel.LoyaltySection
{
    /// <summary>
    /// Points a patient turns into a money-package payment at a branch.
    /// </summary>
    public class RedeemLoyaltyViewModel
    {
        public int PatientId { get; set; }
        public int ClinicBranchId { get; set; }
        public int PointsToRedeem { get; set; }
        public DateTime TransactionDate { get; set; }
        public string? Notes { get; set; }
    }
}
