namespace HealthyPlusModel.PatientSection.PatientBundleSection
{
    public class ReturnedPatientBundle : BasicClinicUserTable
    {
        public int ReturnedPatientBundleId { get; set; }
        public DateTime TransactionDate { get; set; }
        public int PatientBundleId { get; set; }
        public float Money { get; set; }
    }
}
