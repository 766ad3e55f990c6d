using HealthyPlusCore.Enums.Table;
using HealthyPlusModel.BundleSection;

namespace HealthyPlusModel.PatientSection.PatientBundleSection
{
    public class PatientBundle : BasicClinicUserTable
    {
        public int PatientBundleId { get; set; }
        public DateTime PurchaseDate { get; set; }
        public int BundleId { get; set; }
        public Bundle Bundle { get; set; } = null!;
        public PatientBundleStatusEnum PatientBundleStatus { get; set; }
        public List<ReturnedPatientBundle> ReturnedPatientBundle { get; set; } = new();
        public List<PatientBundleConsuming> PatientBundleConsuming { get; set; } = new();
        public int PatientId { get; set; }
        public Patient Patient { get; set; } = null!;
        public int ClinicBranchId { get; set; }
        public double TotalPrice { get; set; }
        public List<PatientBundlePayment> PatientBundlePayment { get; set; } = new();
        public List<PatientBundlePatientPackage> PatientBundlePatientPackage { get; set; } = new();
        public List<PatientBundleItemTransfer> PatientBundleItemTransfer { get; set; } = new();
    }
}
