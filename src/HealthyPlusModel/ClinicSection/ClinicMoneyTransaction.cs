using HealthyPlusCore.Enums.Table;

namespace HealthyPlusModel.ClinicSection
{
    /// <summary>
    /// One cash book entry: money in or out of a locker of a branch.
    /// </summary>
    public class ClinicMoneyTransaction : BasicClinicUserTable
    {
        public int ClinicMoneyTransactionId { get; set; }
        public DateTime TransactionDate { get; set; }
        public ClinicMoneyTransactionTypeEnum TransactionTypeId { get; set; }
        public float In { get; set; }
        public float Out { get; set; }
        public string? Notes { get; set; }
        public int ClinicBranchId { get; set; }
        public ClinicBranch ClinicBranch { get; set; } = null!;
        public int ClinicLockerId { get; set; }
        public ClinicLocker ClinicLocker { get; set; } = null!;
        /// <summary>The other side of a transfer between lockers.</summary>
        public int? RelatedClinicMoneyTransactionId { get; set; }
        public int? ClinicAppointmentId { get; set; }
        public ClinicAppointment? ClinicAppointment { get; set; }
        public int? ClinicExpenseCategoryItemId { get; set; }
        public ClinicExpenseCategoryItem? ClinicExpenseCategoryItem { get; set; }
    }
}
