/*
 * Records money paid back on a cancelled bundle on a date, split into cash and card parts. Each
 * part has its own locker and clinic money transaction id, and a further clinic money transaction
 * id is kept alongside them.
 */
namespace HealthyPlusModel.PatientSection.PatientBundleSection
{
    /// <summary>
    /// Money paid back to the patient when a bundle is cancelled and settled.
    /// </summary>
    public class ReturnedPatientBundle : BasicClinicUserTable
    {
        public int ReturnedPatientBundleId { get; set; }
        public DateTime TransactionDate { get; set; }
        public int PatientBundleId { get; set; }
        public float Money { get; set; }
        public float PayCash { get; set; }
        public float PayVisa { get; set; }
        public int? CashLockerId { get; set; }
        public int? VisaLockerId { get; set; }
        public int? PatientVisaTypeId { get; set; }
        public int? CashClinicMoneyTransactionId { get; set; }
        public int? VisaClinicMoneyTransactionId { get; set; }
        public int? ClinicMoneyTransactionId { get; set; }
        public string? Notes { get; set; }
    }
}
