/*
 * Stock withdrawal header implementing ICodeInterface: the store, outcoming date, notes, an
 * optional document classification, a nullable line list and a nullable StockOutcomingItem_Delete
 * list of ints.
 */
using HealthyPlusCore.Interface;

namespace ClinicModel.StockTransactionSection
{
    public class StockOutcomingViewModel : ICodeInterface
    {
        public int? StockOutcomingId { get; set; }
        public int? Code { get; set; }
        public DateTime OutcomingDate { get; set; }
        public int ClinicStockId { get; set; }
        public string? Notes { get; set; }
        public int? StockDocumentClassificationId { get; set; }
        public List<StockOutcomingItemViewModel>? StockOutcomingItem { get; set; }
        public List<int>? StockOutcomingItem_Delete { get; set; }
    }
}
