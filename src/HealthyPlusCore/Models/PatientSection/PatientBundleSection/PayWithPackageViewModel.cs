namespace HealthyPlusCore.Models.PatientSection.PatientBundleSection
{
    /// <summary>
    /// What a money package pays: one treatment record, one sales bill or one patient bundle.
    /// </summary>
    public class PayWithPackageViewModel
    {
        public int PatientMoneyPackageId { get; set; }
        public int? OperationRecordId { get; set; }
        public int? SalesBillId { get; set; }
        public int? PatientBundleId { get; set; }
    }
}
