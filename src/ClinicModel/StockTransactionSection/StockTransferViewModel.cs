/*
 * Stock transfer header implementing ICodeInterface: a required FromClinicStockId, a target given
 * as an optional store id, an optional clinic id or both, a TransferTypeEnum type, a
 * TransferStatusEnum status, notes, and nullable line and StockTransferItem_Delete lists.
 */
using HealthyPlusCore.Enums;
using HealthyPlusCore.Interface;

namespace ClinicModel.StockTransactionSection
{
    public class StockTransferViewModel : ICodeInterface
    {
        public int? StockTransferId { get; set; }
        public int? Code { get; set; }
        public DateTime TransferDate { get; set; }
        public int FromClinicStockId { get; set; }
        public int? ToClinicStockId { get; set; }
        public int? ToClinicId { get; set; }
        public TransferTypeEnum Type { get; set; }
        public TransferStatusEnum Status { get; set; }
        public string? Notes { get; set; }
        public List<StockTransferItemViewModel>? StockTransferItem { get; set; }
        public List<int>? StockTransferItem_Delete { get; set; }
    }
}
