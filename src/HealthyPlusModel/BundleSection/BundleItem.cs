using HealthyPlusModel.OperationSection;

namespace HealthyPlusModel.BundleSection
{
    /// <summary>
    /// Count sessions of one operation in a bundle, at Price each.
    /// </summary>
    public class BundleItem : BasicClinicUserTable
    {
        public int BundleItemId { get; set; }
        public int BundleId { get; set; }
        public Bundle Bundle { get; set; } = null!;
        public int OperationId { get; set; }
        public Operation Operation { get; set; } = null!;
        public int Count { get; set; }
        public double Price { get; set; }
    }
}
