using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.OperationRecordSection;
using HealthyPlusModel.StockTransactionSection.Sales;

namespace HealthyPlusModel.PatientSection.Lookup
{
    /// <summary>
    /// A row of a company's account: In is what the company owes (charges for its patients' bills
    /// and treatments), Out what it paid or was credited.
    /// </summary>
    public class CompanyMoneyTransaction : BasicClinicUserTable
    {
        public int CompanyMoneyTransactionId { get; set; }
        public int CompanyId { get; set; }
        public float In { get; set; }
        public float Out { get; set; }
        public DateTime TransactionDate { get; set; }
        public string? Notes { get; set; }
        public int? ClinicBranchId { get; set; }
        public ClinicBranch? ClinicBranch { get; set; }
        public int? ClinicLockerId { get; set; }
        public ClinicLocker? ClinicLocker { get; set; }
        public int? ClinicMoneyTransactionId { get; set; }
        public int? PatientId { get; set; }
        public Patient? Patient { get; set; }
        public int? SalesBillId { get; set; }
        public SalesBill? SalesBill { get; set; }
        public int? ReturnedSalesBillId { get; set; }
        public int? OperationRecordId { get; set; }
        public OperationRecord? OperationRecord { get; set; }
    }
}
