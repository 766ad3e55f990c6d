namespace HealthyPlusModel.StockTransactionSection
{
    public class StockIncoming : BasicClinicUserTable
    {
        public int StockIncomingId { get; set; }
        public DateTime IncomingDate { get; set; }
    }
}
