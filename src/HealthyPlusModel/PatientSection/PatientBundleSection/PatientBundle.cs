/*
 * Records a bundle a patient bought at a branch, with its total price, purchase date, optional
 * expiry date, status and notes. The payments, uses, item transfers to other patients, returns and
 * packages made against it hang off it as lists. IsLock, IsConsumed and IsCompleted are flags
 * stored beside the PatientBundleStatus enum.
 */
using HealthyPlusCore.Enums.Table;
using HealthyPlusModel.BundleSection;
using HealthyPlusModel.ClinicSection;

namespace HealthyPlusModel.PatientSection.PatientBundleSection
{
    public class PatientBundle : BasicClinicUserTable
    {
        public int PatientBundleId { get; set; }
        public DateTime PurchaseDate { get; set; }
        public int BundleId { get; set; }
        public Bundle Bundle { get; set; } = null!;
        public PatientBundleStatusEnum PatientBundleStatus { get; set; }
        /// <summary>
        /// These child lists start empty, so rows can be added to a new bundle without a null
        /// check.
        /// </summary>
        public List<ReturnedPatientBundle> ReturnedPatientBundle { get; set; } = new();
        public List<PatientBundleConsuming> PatientBundleConsuming { get; set; } = new();
        public int PatientId { get; set; }
        public Patient Patient { get; set; } = null!;
        public int ClinicBranchId { get; set; }
        public double TotalPrice { get; set; }
        public ClinicBranch? ClinicBranch { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public string? Notes { get; set; }
        /// <summary>Set once a payment, a transfer or a return is recorded against the bundle.</summary>
        public bool IsLock { get; set; }
        public bool IsConsumed { get; set; }
        public bool IsCompleted { get; set; }
        public List<PatientBundlePayment> PatientBundlePayment { get; set; } = new();
        public List<PatientBundlePatientPackage> PatientBundlePatientPackage { get; set; } = new();
        public List<PatientBundleItemTransfer> PatientBundleItemTransfer { get; set; } = new();
    }
}
