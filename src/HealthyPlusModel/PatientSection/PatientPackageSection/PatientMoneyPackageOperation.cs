namespace HealthyPlusModel.PatientSection.PatientPackageSection
{
    /// <summary>
    /// An operation a money package pays for, with the uses of it still left.
    /// </summary>
    public class PatientMoneyPackageOperation : BasicClinicUserTable
    {
        public int PatientMoneyPackageOperationId { get; set; }
        public int? PatientMoneyPackageId { get; set; }
        public int OperationId { get; set; }
        public decimal RemainingUses { get; set; }
    }
}
