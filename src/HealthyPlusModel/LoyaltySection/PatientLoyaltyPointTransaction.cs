using HealthyPlusCore.Enums.Table;

namespace HealthyPlusModel.LoyaltySection
{
    /// <summary>
    /// One row of a patient's points ledger: points earned from a paid receipt, or redeemed.
    /// </summary>
    public class PatientLoyaltyPointTransaction : BasicClinicUserTable
    {
        public int PatientLoyaltyPointTransactionId { get; set; }
        public int PatientId { get; set; }
        public int ClinicBranchId { get; set; }
        public LoyaltyPointTransactionTypeEnum TransactionTypeId { get; set; }
        public int PointsIn { get; set; }
        public int PointsOut { get; set; }
        public DateTime TransactionDate { get; set; }
        public string? Notes { get; set; }
        public int? OperationRecordReceiptId { get; set; }
        public int? SalesBillReceiptId { get; set; }
    }
}
