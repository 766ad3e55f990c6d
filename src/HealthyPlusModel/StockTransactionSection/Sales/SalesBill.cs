namespace HealthyPlusModel.StockTransactionSection.Sales
{
    public class SalesBill : BasicClinicUserTable
    {
        public int SalesBillId { get; set; }
        public DateTime ReleaseDate { get; set; }
    }
}
