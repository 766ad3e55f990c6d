using HealthyPlusCore.Enums;

namespace ClinicModel.SupplierSection
{
    /// <summary>
    /// Filters of the supplier balances summary: one supplier, or all of them by balance type.
    /// </summary>
    public class SupplierSummarySearchModel
    {
        public int Skip { get; set; }
        public int Take { get; set; }
        public int? SupplierId { get; set; }
        public SupplierSummaryTypeEnum Type { get; set; }
    }
}
