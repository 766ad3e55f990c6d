/*
 * One drug line of a StockTransfer, linked back by StockTransferId: the drug, its unit, a count
 * and optional notes and expiry date. Count is a float, so part of a unit can be moved.
 */
using HealthyPlusCore.Interface;
using HealthyPlusModel.DrugSection;

namespace HealthyPlusModel.StockTransactionSection
{
    public class StockTransferItem : BasicClinicUserTable, IStockItemInterface
    {
        public int StockTransferItemId { get; set; }
        public int StockTransferId { get; set; }
        public StockTransfer StockTransfer { get; set; } = null!;
        public int DrugId { get; set; }
        public Drug Drug { get; set; } = null!;
        public int DrugUnitId { get; set; }
        public DrugUnit DrugUnit { get; set; } = null!;
        public float Count { get; set; }
        public string? Notes { get; set; }
        public DateTime? ExpirationDate { get; set; }
    }
}
