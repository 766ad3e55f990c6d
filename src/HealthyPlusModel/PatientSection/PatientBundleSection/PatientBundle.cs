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
        public double TotalPrice { get; set; }
    }
}
