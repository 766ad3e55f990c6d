/*
 * One drug line of an order request: a drug, the unit it is counted in, a count that may be
 * fractional because it is a float, and notes.
 */
using HealthyPlusModel.DrugSection;

namespace HealthyPlusModel.StockTransactionSection
{
    public class OrderRequestItem : BasicClinicUserTable
    {
        public int OrderRequestItemId { get; set; }
        public int OrderRequestId { get; set; }
        public OrderRequest OrderRequest { get; set; } = null!;
        public int DrugId { get; set; }
        public Drug Drug { get; set; } = null!;
        public int DrugUnitId { get; set; }
        public DrugUnit DrugUnit { get; set; } = null!;
        public float Count { get; set; }
        public string? Notes { get; set; }
    }
}
