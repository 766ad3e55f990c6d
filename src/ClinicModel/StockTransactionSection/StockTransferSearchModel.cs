using HealthyPlusCore.Enums;

namespace ClinicModel.StockTransactionSection
{
    /// <summary>
    /// Filters of the transfer search; no source store list means all of the user's stores.
    /// </summary>
    public class StockTransferSearchModel
    {
        public int Skip { get; set; }
        public int Take { get; set; }
        public string? Notes { get; set; }
        public List<int>? FromClinicStockList { get; set; }
        public DateTime? TransferDateFrom { get; set; }
        public DateTime? TransferDateTo { get; set; }
        public TransferTypeEnum? Type { get; set; }
        public int? ToClinicId { get; set; }
    }
}
