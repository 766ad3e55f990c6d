/*
 * Records goods taken out of a clinic stock on a date, with the same shape as StockIncoming. That
 * means an optional StockDocumentClassification label, notes, the creating and modifying users,
 * and its lines as StockOutcomingItem rows.
 */
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.ClinicUserSection;

namespace HealthyPlusModel.StockTransactionSection
{
    public class StockOutcoming : BasicClinicUserTable
    {
        public int StockOutcomingId { get; set; }
        public DateTime OutcomingDate { get; set; }
        public int ClinicStockId { get; set; }
        public ClinicStock ClinicStock { get; set; } = null!;
        public string? Notes { get; set; }
        public int? StockDocumentClassificationId { get; set; }
        public StockDocumentClassification? StockDocumentClassification { get; set; }
        public ClinicUser? Created { get; set; }
        public ClinicUser? Modified { get; set; }
        public List<StockOutcomingItem> StockOutcomingItem { get; set; } = new();
    }
}
