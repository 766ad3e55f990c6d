using HealthyPlusModel.ClinicUserSection;
using HealthyPlusModel.PatientSection;
using HealthyPlusModel.PatientSection.PatientBundleSection;
using HealthyPlusModel.PatientSection.PatientPackageSection;

namespace HealthyPlusModel.OperationRecordSection
{
    /// <summary>
    /// A payment made against a treatment (operation record).
    /// </summary>
    public class OperationRecordReceipt : BasicClinicUserTable
    {
        public int OperationRecordReceiptId { get; set; }
        public int OperationRecordId { get; set; }
        public OperationRecord OperationRecord { get; set; } = null!;
        public float Paid { get; set; }
        public int? PatientMoneyTransactionId { get; set; }
        /// <summary>Set when the payment came from a company paying for its patients.</summary>
        public int? CompanyMoneyTransactionId { get; set; }
        public int? PatientMoneyPackageId { get; set; }
        /// <summary>Set when the payment is for a patient bundle.</summary>
        public int? PatientBundleId { get; set; }
        public int? PatientBundleItemTransferId { get; set; }
        /// <summary>The bundle's money was taken as cash rather than as sessions.</summary>
        public bool ConvertBundleMoneyToCash { get; set; }
        public PatientMoneyTransaction? PatientMoneyTransaction { get; set; }
        public PatientMoneyPackage? PatientMoneyPackage { get; set; }
        public PatientBundle? PatientBundle { get; set; }
        public PatientBundleItemTransfer? PatientBundleItemTransfer { get; set; }
        public ClinicUser? Created { get; set; }
        public ClinicUser? Modified { get; set; }
    }
}
