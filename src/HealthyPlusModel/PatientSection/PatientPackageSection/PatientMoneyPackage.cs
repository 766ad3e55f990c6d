using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.OperationRecordSection;

namespace HealthyPlusModel.PatientSection.PatientPackageSection
{
    /// <summary>
    /// Money a patient puts on account (cash, card, or redeemed loyalty points).
    /// </summary>
    public class PatientMoneyPackage : BasicClinicUserTable
    {
        public int PatientMoneyPackageId { get; set; }
        public int PatientId { get; set; }
        public int ClinicBranchId { get; set; }
        public DateTime TransactionDate { get; set; }
        public string? Notes { get; set; }
        public float PayCash { get; set; }
        public float PayVisa { get; set; }
        public float PayRedemption { get; set; }
        public bool IsRedemption { get; set; }
        public int? RedemptionPoints { get; set; }
        public int? RedemptionLockerId { get; set; }
        public int? RedemptionClinicMoneyTransactionId { get; set; }
        public ClinicBranch ClinicBranch { get; set; } = null!;
        public Patient Patient { get; set; } = null!;
        public int? CashLockerId { get; set; }
        public int? VisaLockerId { get; set; }
        public int? CashClinicMoneyTransactionId { get; set; }
        public int? VisaClinicMoneyTransactionId { get; set; }
        public int? PatientVisaTypeId { get; set; }
        /// <summary>Set once the whole balance has been spent.</summary>
        public bool IsConsumed { get; set; }
        public List<OperationRecordReceipt> OperationRecordReceipt { get; set; } = new();
        public List<ReturnedPatientMoneyPackage> ReturnedPatientMoneyPackage { get; set; } = new();
        public List<PatientMoneyPackageOperation> Operations { get; set; } = new();
    }
}
