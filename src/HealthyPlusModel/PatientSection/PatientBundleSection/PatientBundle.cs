namespace HealthyPlusModel.PatientSection.PatientBundleSection
{
    public class PatientBundle : BasicClinicUserTable
    {
        public int PatientBundleId { get; set; }
        public DateTime PurchaseDate { get; set; }
        public int BundleId { get; set; }
    }
}
