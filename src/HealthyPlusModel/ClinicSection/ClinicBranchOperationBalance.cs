using HealthyPlusModel.OperationRecordSection;

namespace HealthyPlusModel.ClinicSection
{
    /// <summary>
    /// What one branch owes another for a receipt paid at one branch for the other's work.
    /// </summary>
    public class ClinicBranchOperationBalance
    {
        public int ClinicBranchOperationBalanceId { get; set; }
        public int ClinicId { get; set; }
        public int? OperationRecordReceiptId { get; set; }
        public OperationRecordReceipt? OperationRecordReceipt { get; set; }
        public int FromClinicBranchId { get; set; }
        public int ToClinicBranchId { get; set; }
        public float Amount { get; set; }
        public int? FromClinicMoneyTransactionId { get; set; }
        public int? ToClinicMoneyTransactionId { get; set; }
        public string CreatedId { get; set; } = "";
        public DateTime CreatedDate { get; set; }
    }
}
