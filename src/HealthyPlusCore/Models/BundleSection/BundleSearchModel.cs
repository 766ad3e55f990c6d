namespace HealthyPlusCore.Models.BundleSection
{
    public class BundleSearchModel
    {
        public string? Name { get; set; }
        public int? Code { get; set; }
        public bool? IsActive { get; set; }
        public int Skip { get; set; }
        /// <summary>
        /// Take defaults to 20 rows per page when the caller leaves it out; Skip starts at the
        /// first row.
        /// </summary>
        public int Take { get; set; } = 20;
    }
}
