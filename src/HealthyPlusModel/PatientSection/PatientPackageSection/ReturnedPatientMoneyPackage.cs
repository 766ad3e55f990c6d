namespace HealthyPlusModel.PatientSection.PatientPackageSection
{
    public class ReturnedPatientMoneyPackage : BasicClinicUserTable
    {
        public int ReturnedPatientMoneyPackageId { get; set; }
        public DateTime TransactionDate { get; set; }
    }
}
