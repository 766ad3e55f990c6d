/*
 * Records one payment toward a patient bundle at a branch, split into a cash part and a card part.
 * Each part has its own locker and its own clinic money transaction id. The payment can also point
 * to the PatientMoneyTransaction it belongs to.
 */
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.ClinicUserSection;

namespace HealthyPlusModel.PatientSection.PatientBundleSection
{
    public class PatientBundlePayment : BasicClinicUserTable
    {
        public int PatientBundlePaymentId { get; set; }
        public DateTime TransactionDate { get; set; }
        public int PatientBundleId { get; set; }
        public int? PatientMoneyTransactionId { get; set; }
        /// <summary>
        /// Names the PatientVisaType of the card part, PayVisa.
        /// </summary>
        public int? PatientVisaTypeId { get; set; }
        public float PayCash { get; set; }
        public float PayVisa { get; set; }
        public int ClinicBranchId { get; set; }
        public ClinicBranch? ClinicBranch { get; set; }
        public string? Notes { get; set; }
        public int? CashLockerId { get; set; }
        public ClinicLocker? CashLocker { get; set; }
        public int? VisaLockerId { get; set; }
        public ClinicLocker? VisaLocker { get; set; }
        public int? CashClinicMoneyTransactionId { get; set; }
        public int? VisaClinicMoneyTransactionId { get; set; }
        public ClinicUser? Created { get; set; }
        public ClinicUser? Modified { get; set; }
    }
}
