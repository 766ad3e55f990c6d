/*
 * Records a payment towards a patient bundle, split into a cash part and a card part. Each part
 * has its own drawer and cash book row, and the payment also keeps a card type and notes.
 */
using HealthyPlusCore.Interface;

namespace ClinicModel.PatientSection.PatientBundleSection
{
    /// <summary>
    /// A payment towards a patient bundle, in cash and/or by card.
    /// </summary>
    public class PatientBundlePaymentViewModel : ICodeInterface
    {
        public int? PatientBundlePaymentId { get; set; }
        public int? Code { get; set; }
        public int PatientBundleId { get; set; }
        public int ClinicBranchId { get; set; }
        public DateTime TransactionDate { get; set; }
        /// <summary>
        /// Either part can be zero; for example, 100 in cash with 0 by card is a cash-only payment.
        /// </summary>
        public float PayCash { get; set; }
        public float PayVisa { get; set; }
        public int? CashLockerId { get; set; }
        public int? VisaLockerId { get; set; }
        public int? CashClinicMoneyTransactionId { get; set; }
        public int? VisaClinicMoneyTransactionId { get; set; }
        public int? PatientVisaTypeId { get; set; }
        public string? Notes { get; set; }
    }
}
