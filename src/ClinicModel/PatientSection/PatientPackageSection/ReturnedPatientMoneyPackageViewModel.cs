using HealthyPlusCore.Interface;

namespace ClinicModel.PatientSection.PatientPackageSection
{
    /// <summary>
    /// Money paid back to the patient out of a money package, from one drawer.
    /// </summary>
    public class ReturnedPatientMoneyPackageViewModel : ICodeInterface
    {
        public int? ReturnedPatientMoneyPackageId { get; set; }
        public int? Code { get; set; }
        public int PatientMoneyPackageId { get; set; }
        public int ClinicBranchId { get; set; }
        public int ClinicLockerId { get; set; }
        public int ClinicMoneyTransactionId { get; set; }
        public float Money { get; set; }
        public DateTime TransactionDate { get; set; }
        public string? Notes { get; set; }
    }
}
