namespace HealthyPlusModel.PatientSection.PatientBundleSection
{
    public class PatientBundlePayment : BasicClinicUserTable
    {
        public int PatientBundlePaymentId { get; set; }
        public DateTime TransactionDate { get; set; }
    }
}
