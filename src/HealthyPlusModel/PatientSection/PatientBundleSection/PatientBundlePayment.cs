namespace HealthyPlusModel.PatientSection.PatientBundleSection
{
    public class PatientBundlePayment : BasicClinicUserTable
    {
        public int PatientBundlePaymentId { get; set; }
        public DateTime TransactionDate { get; set; }
        public int PatientBundleId { get; set; }
        public float PayCash { get; set; }
        public float PayVisa { get; set; }
    }
}
