namespace HealthyPlusCore.Models.PatientSection.PatientBundleSection
{
    /// <summary>
    /// Filters of the patient bundles search and export; an empty branch list means the user's branches.
    /// </summary>
    public class PatientBundleSearchModel
    {
        public List<int>? ClinicBranchList { get; set; }
        public int? PatientId { get; set; }
        public int? BundleId { get; set; }
        public int? Code { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public int Skip { get; set; }
        public int Take { get; set; } = 20;
    }
}
