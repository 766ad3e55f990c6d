/*
 * One bundle item: an operation with its count and price.
 */
namespace ClinicModel.BundleSection
{
    public class BundleItemViewModel
    {
        public int? BundleItemId { get; set; }
        public int? Code { get; set; }
        public int OperationId { get; set; }
        public string? Name { get; set; }
        public int Count { get; set; }
        public double Price { get; set; }
    }
}
