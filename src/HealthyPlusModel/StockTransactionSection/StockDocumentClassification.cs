namespace HealthyPlusModel.StockTransactionSection
{
    /// <summary>
    /// A clinic's label for stock receipts and withdrawals.
    /// </summary>
    public class StockDocumentClassification : BasicClinicUserTable
    {
        public int StockDocumentClassificationId { get; set; }
        public string Name { get; set; } = "";
    }
}
