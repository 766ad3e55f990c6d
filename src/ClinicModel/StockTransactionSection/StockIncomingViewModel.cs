/*
 * Stock receipt header implementing ICodeInterface: the store, incoming date, notes, an optional
 * document classification, a nullable line list and a nullable StockIncomingItem_Delete list of
 * ints.
 */
using HealthyPlusCore.Interface;

namespace ClinicModel.StockTransactionSection
{
    public class StockIncomingViewModel : ICodeInterface
    {
        public int? StockIncomingId { get; set; }
        public int? Code { get; set; }
        public DateTime IncomingDate { get; set; }
        public int ClinicStockId { get; set; }
        public string? Notes { get; set; }
        public int? StockDocumentClassificationId { get; set; }
        public List<StockIncomingItemViewModel>? StockIncomingItem { get; set; }
        public List<int>? StockIncomingItem_Delete { get; set; }
    }
}
