using HealthyPlusModel.BundleSection;

namespace HealthyPlusModel.PatientSection.PatientBundleSection
{
    /// <summary>
    /// Sessions of one bundle item a patient has used up.
    /// </summary>
    public class PatientBundleConsuming : BasicClinicUserTable
    {
        public int PatientBundleConsumingId { get; set; }
        public int PatientBundleId { get; set; }
        public int BundleItemId { get; set; }
        public double Consuming { get; set; }
        public int OperationRecordId { get; set; }
        public PatientBundle PatientBundle { get; set; } = null!;
        public BundleItem BundleItem { get; set; } = null!;
    }
}
