using HealthyPlusCore.Interface;

namespace ClinicModel.PatientSection.PatientPackageSection
{
    /// <summary>
    /// Prepaid credit a patient buys in cash and by card, with the drawers and cash book rows it uses.
    /// </summary>
    public class PatientMoneyPackageViewModel : ICodeInterface
    {
        public int? PatientMoneyPackageId { get; set; }
        public int? Code { get; set; }
        public int PatientId { get; set; }
        public int ClinicBranchId { get; set; }
        public DateTime TransactionDate { get; set; }
        public string? Notes { get; set; }
        public float PayCash { get; set; }
        public float PayVisa { get; set; }
        public int? CashLockerId { get; set; }
        public int? VisaLockerId { get; set; }
        public int? CashClinicMoneyTransactionId { get; set; }
        public int? VisaClinicMoneyTransactionId { get; set; }
        public int? PatientVisaTypeId { get; set; }
    }
}
