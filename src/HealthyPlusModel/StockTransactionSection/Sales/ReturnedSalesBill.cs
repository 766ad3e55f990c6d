/*
 * Records goods a patient brought back against one sales bill, with a release date, total and
 * notes, and the returned quantities as ReturnedSalesBillItem lines.
 */
namespace HealthyPlusModel.StockTransactionSection.Sales
{
    public class ReturnedSalesBill : BasicClinicUserTable
    {
        public int ReturnedSalesBillId { get; set; }
        public DateTime ReleaseDate { get; set; }
        public int SalesBillId { get; set; }
        public float Total { get; set; }
        public SalesBill SalesBill { get; set; } = null!;
        public string? Notes { get; set; }
        public List<ReturnedSalesBillItem> ReturnedSalesBillItem { get; set; } = new();
    }
}
