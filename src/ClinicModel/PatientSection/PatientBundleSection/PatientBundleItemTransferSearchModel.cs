namespace ClinicModel.PatientSection.PatientBundleSection
{
    /// <summary>
    /// Filters of the bundle session transfers search; PatientId is the receiving patient.
    /// </summary>
    public class PatientBundleItemTransferSearchModel
    {
        public int? PatientId { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public int Skip { get; set; }
        public int Take { get; set; } = 20;
    }
}
