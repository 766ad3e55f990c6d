/*
 * Records money taken from or given back to a patient at a branch. The row holds a cash part, a
 * card part and a refund, and each of them has its own locker and clinic money transaction id. The
 * receipts that spend it on operation records and sales bills, and its bundle payments, hang off
 * it as lists. TransactionType classifies the row. Optional ids tie it to a company payment, a
 * company, a contract patient, a sales bill or a money package.
 */
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.ClinicUserSection;
using HealthyPlusModel.OperationRecordSection;
using HealthyPlusModel.PatientSection.PatientBundleSection;
using HealthyPlusModel.StockTransactionSection.Sales;
using HealthyPlusCore.Enums;
using HealthyPlusModel.PatientSection.PatientPackageSection;
using HealthyPlusModel.OperationRecordSection;
using HealthyPlusModel.PatientSection.PatientBundleSection;
using HealthyPlusModel.StockTransactionSection.Sales;

namespace HealthyPlusModel.PatientSection
{
    public class PatientMoneyTransaction : BasicClinicUserTable
    {
        public int PatientMoneyTransactionId { get; set; }
        public DateTime TransactionDate { get; set; }
        public int PatientId { get; set; }
        public float PayCash { get; set; }
        public float PayVisa { get; set; }
        public int ClinicBranchId { get; set; }
        public string? Notes { get; set; }
        /// <summary>Set when the payment came from a company paying for its patients.</summary>
        public int? CompanyMoneyTransactionId { get; set; }
        /// <summary>
        /// Kept apart from the cash and card parts, with its own RefundLockerId and
        /// RefundClinicMoneyTransactionId.
        /// </summary>
        public float Refund { get; set; }
        public ClinicBranch ClinicBranch { get; set; } = null!;
        public int? CashLockerId { get; set; }
        public ClinicLocker? CashLocker { get; set; }
        public int? VisaLockerId { get; set; }
        public ClinicLocker? VisaLocker { get; set; }
        public ClinicUser? Created { get; set; }
        public ClinicUser? Modified { get; set; }
        public List<OperationRecordReceipt> OperationRecordReceipt { get; set; } = new();
        /// <summary>
        /// Sales bill receipt and bundle payment rows carry this transaction's id in their
        /// PatientMoneyTransactionId.
        /// </summary>
        public List<SalesBillReceipt> SalesBillReceipt { get; set; } = new();
        public List<PatientBundlePayment> PatientBundlePayment { get; set; } = new();
        public Patient Patient { get; set; } = null!;
        public int? RefundLockerId { get; set; }
        public int? CashClinicMoneyTransactionId { get; set; }
        public int? VisaClinicMoneyTransactionId { get; set; }
        public int? RefundClinicMoneyTransactionId { get; set; }
        /// <summary>
        /// Names the card type of the PayVisa part.
        /// </summary>
        public int? PatientVisaTypeId { get; set; }
        public TransactionType TransactionType { get; set; }
        /// <summary>The sales bill this payment settles, when it was made for one.</summary>
        public int? SalesBillId { get; set; }
        /// <summary>Set when the payment was drawn from a money package; Count is the uses it pays for.</summary>
        public int? PatientMoneyPackageId { get; set; }
        public PatientMoneyPackage? PatientMoneyPackage { get; set; }
        public float Count { get; set; }
        public int? CompanyId { get; set; }
        public int? CompanyContractPatientId { get; set; }
    }
}
