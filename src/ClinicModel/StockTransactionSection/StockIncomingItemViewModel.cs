/*
 * A stock receipt line implementing IStockItemInterface: drug, drug unit, float count, notes and
 * an optional expiration date.
 */
using HealthyPlusCore.Interface;

namespace ClinicModel.StockTransactionSection
{
    public class StockIncomingItemViewModel : IStockItemInterface
    {
        public int StockIncomingItemId { get; set; }
        public int? Code { get; set; }
        public int DrugId { get; set; }
        public int DrugUnitId { get; set; }
        public float Count { get; set; }
        public string? Notes { get; set; }
        public DateTime? ExpirationDate { get; set; }
    }
}
