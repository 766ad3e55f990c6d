/*
 * Records money paid back on a cancelled patient bundle: a total Money amount plus its cash and
 * card parts. Each part has its own drawer and cash book row, and the record also keeps a card
 * type and notes.
 */
using HealthyPlusCore.Interface;

namespace ClinicModel.PatientSection.PatientBundleSection
{
    /// <summary>
    /// Money paid back when a patient bundle is cancelled, in cash and/or by card.
    /// </summary>
    public class ReturnedPatientBundleViewModel : ICodeInterface
    {
        public int? ReturnedPatientBundleId { get; set; }
        public int? Code { get; set; }
        public int PatientBundleId { get; set; }
        public int ClinicBranchId { get; set; }
        public DateTime TransactionDate { get; set; }
        /// <summary>
        /// Money sits beside PayCash and PayVisa, and nothing in this type keeps it equal to their
        /// sum; for example, 50 in cash and 30 by card should go with a Money of 80.
        /// </summary>
        public float Money { get; set; }
        public float PayCash { get; set; }
        public float PayVisa { get; set; }
        public int? CashLockerId { get; set; }
        public int? VisaLockerId { get; set; }
        public int? PatientVisaTypeId { get; set; }
        public int? CashClinicMoneyTransactionId { get; set; }
        public int? VisaClinicMoneyTransactionId { get; set; }
        public string? Notes { get; set; }
    }
}
