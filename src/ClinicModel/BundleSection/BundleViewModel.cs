using HealthyPlusCore.Interface;

namespace ClinicModel.BundleSection
{
    public class BundleViewModel : ICodeInterface
    {
        public int? BundleId { get; set; }
        public int? Code { get; set; }
        public string Name { get; set; } = "";
        public string? Notes { get; set; }
        public int? ParentId { get; set; }
        public bool IsActive { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public int? PackageValidityByMonth { get; set; }
        public int? LimitedNumber { get; set; }
        public List<BundleItemViewModel> BundleItem { get; set; } = new();
        /// <summary>Ids of the bundle's items that an edit removes.</summary>
        public List<int>? BundleItem_Delete { get; set; }
        /// <summary>The sub-packages, each with its items and its own sub-packages.</summary>
        public List<BundleViewModel>? Childrens { get; set; }
    }
}
