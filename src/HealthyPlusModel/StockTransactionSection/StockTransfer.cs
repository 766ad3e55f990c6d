namespace HealthyPlusModel.StockTransactionSection
{
    public class StockTransfer : BasicClinicUserTable
    {
        public int StockTransferId { get; set; }
        public DateTime TransferDate { get; set; }
    }
}
