namespace HealthyPlusModel.BundleSection
{
    /// <summary>
    /// A package of sessions sold at one price; a bundle with a parent is a sub-package.
    /// </summary>
    public class Bundle : BasicClinicUserTable
    {
        public int BundleId { get; set; }
        public string Name { get; set; } = "";
        public string? Notes { get; set; }
        public int? ParentId { get; set; }
        public ICollection<Bundle> Children { get; set; } = new List<Bundle>();
        public double TotalPrice { get; set; }
        public bool IsActive { get; set; }
        public bool IsLock { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public int? PackageValidityByMonth { get; set; }
        public int? LimitedNumber { get; set; }
        public ICollection<BundleItem> BundleItem { get; set; } = new List<BundleItem>();
    }
}
