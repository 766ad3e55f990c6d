/*
 * One received line of a stock incoming document: a drug, its unit, a count and an optional expiry
 * date. It implements IStockItemInterface, so code written against that interface can take it.
 */
using HealthyPlusCore.Interface;
using HealthyPlusModel.DrugSection;

namespace HealthyPlusModel.StockTransactionSection
{
    public class StockIncomingItem : BasicClinicUserTable, IStockItemInterface
    {
        public int StockIncomingItemId { get; set; }
        public int StockIncomingId { get; set; }
        public StockIncoming StockIncoming { get; set; } = null!;
        public int DrugId { get; set; }
        public Drug Drug { get; set; } = null!;
        public int DrugUnitId { get; set; }
        public DrugUnit DrugUnit { get; set; } = null!;
        public float Count { get; set; }
        public string? Notes { get; set; }
        public DateTime? ExpirationDate { get; set; }
    }
}
