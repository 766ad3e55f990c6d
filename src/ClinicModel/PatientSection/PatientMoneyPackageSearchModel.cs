namespace ClinicModel.PatientSection
{
    /// <summary>
    /// Filters of the money package search; unset filters match every package of the clinic.
    /// </summary>
    public class PatientMoneyPackageSearchModel
    {
        public int? PatientId { get; set; }
        public int? ClinicBranchId { get; set; }
        public int? Code { get; set; }
        public bool? IsConsumed { get; set; }
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        public int Skip { get; set; }
        public int Take { get; set; } = 20;
    }
}
