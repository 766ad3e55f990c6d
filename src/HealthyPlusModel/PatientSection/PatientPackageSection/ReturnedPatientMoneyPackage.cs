/*
 * Records money paid back out of a patient money package on a date. Unlike the other parts, the
 * locker it left and its clinic money transaction id are required here.
 */
namespace HealthyPlusModel.PatientSection.PatientPackageSection
{
    public class ReturnedPatientMoneyPackage : BasicClinicUserTable
    {
        public int ReturnedPatientMoneyPackageId { get; set; }
        public DateTime TransactionDate { get; set; }
        public int PatientMoneyPackageId { get; set; }
        public float Money { get; set; }
        public int ClinicLockerId { get; set; }
        public int ClinicMoneyTransactionId { get; set; }
        public string? Notes { get; set; }
    }
}
