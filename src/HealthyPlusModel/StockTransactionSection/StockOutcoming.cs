namespace HealthyPlusModel.StockTransactionSection
{
    public class StockOutcoming : BasicClinicUserTable
    {
        public int StockOutcomingId { get; set; }
        public DateTime OutcomingDate { get; set; }
    }
}
