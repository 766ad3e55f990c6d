using HealthyPlusCore.Interface;

namespace ClinicModel.PatientSection
{
    /// <summary>
    /// A patient's payment (cash and card) or refund, with the drawers and cash book rows it uses;
    /// OperationRecordId or SalesBillId aim a payment at one treatment or bill.
    /// </summary>
    public class PatientMoneyTransactionViewModel : ICodeInterface
    {
        public int? PatientMoneyTransactionId { get; set; }
        public int? Code { get; set; }
        public int PatientId { get; set; }
        public int ClinicBranchId { get; set; }
        public DateTime TransactionDate { get; set; }
        public string? Notes { get; set; }
        public float PayCash { get; set; }
        public float PayVisa { get; set; }
        public float Refund { get; set; }
        public int? CashLockerId { get; set; }
        public int? VisaLockerId { get; set; }
        public int? RefundLockerId { get; set; }
        public int? CashClinicMoneyTransactionId { get; set; }
        public int? VisaClinicMoneyTransactionId { get; set; }
        public int? RefundClinicMoneyTransactionId { get; set; }
        public int? PatientVisaTypeId { get; set; }
        public int? OperationRecordId { get; set; }
        public int? SalesBillId { get; set; }
    }
}
