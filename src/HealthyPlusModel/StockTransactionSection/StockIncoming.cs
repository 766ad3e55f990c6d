/*
 * Records goods received into a clinic stock on a date, optionally labelled with a
 * StockDocumentClassification. Its lines are kept as StockIncomingItem rows, and the users who
 * created and modified it are linked.
 */
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.ClinicUserSection;

namespace HealthyPlusModel.StockTransactionSection
{
    public class StockIncoming : BasicClinicUserTable
    {
        public int StockIncomingId { get; set; }
        public DateTime IncomingDate { get; set; }
        public int ClinicStockId { get; set; }
        public ClinicStock ClinicStock { get; set; } = null!;
        public string? Notes { get; set; }
        public int? StockDocumentClassificationId { get; set; }
        public StockDocumentClassification? StockDocumentClassification { get; set; }
        public ClinicUser? Created { get; set; }
        public ClinicUser? Modified { get; set; }
        public List<StockIncomingItem> StockIncomingItem { get; set; } = new();
    }
}
