using HealthyPlusCore.Enums;

namespace ClinicModel.StockTransactionSection
{
    /// <summary>
    /// One line of a stock document as it moved a store's stock, in the line's own unit.
    /// </summary>
    public class StockTransactionLogViewModel
    {
        public StockTransactionLogTypeEnum Type { get; set; }
        public int DocumentCode { get; set; }
        public DateTime TransactionDate { get; set; }
        public int ClinicStockId { get; set; }
        public string StockName { get; set; } = "";
        public int DrugId { get; set; }
        public int DrugCode { get; set; }
        public string DrugName { get; set; } = "";
        public DateTime? ExpirationDate { get; set; }
        public float Quantity { get; set; }
        public string? UnitName { get; set; }
    }
}
