using HealthyPlusCore.Interface;

namespace ClinicModel.ClinicSection
{
    /// <summary>
    /// A cash book entry a user records by hand.
    /// </summary>
    public class ClinicMoneyTransactionViewModel : ICodeInterface
    {
        public int ClinicMoneyTransactionId { get; set; }
        public int? Code { get; set; }
        public DateTime TransactionDate { get; set; }
        public float In { get; set; }
        public float Out { get; set; }
        public string? Notes { get; set; }
        public int ClinicBranchId { get; set; }
        public int ClinicLockerId { get; set; }
    }
}
