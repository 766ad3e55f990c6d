/*
 * Holds one drug line of a sales bill by keys and navigations to the bill, drug and unit, with its
 * quantity, prices, optional notes and expiry, and the returns made against it.
 */
using HealthyPlusModel.DrugSection;

namespace HealthyPlusModel.StockTransactionSection.Sales
{
    /// <summary>
    /// One drug line of a sales bill: Count of DrugUnit at ItemPrice less ItemDiscount each.
    /// </summary>
    public class SalesBillItem : BasicClinicUserTable
    {
        public int SalesBillItemId { get; set; }
        public int SalesBillId { get; set; }
        public SalesBill SalesBill { get; set; } = null!;
        public int DrugId { get; set; }
        public Drug Drug { get; set; } = null!;
        public int DrugUnitId { get; set; }
        public DrugUnit DrugUnit { get; set; } = null!;
        public float Count { get; set; }
        public float ItemPrice { get; set; }
        public float ItemDiscount { get; set; }
        public string? Notes { get; set; }
        public DateTime? ExpirationDate { get; set; }
        /// <summary>
        /// Starts empty rather than null, so a line with no returns has an empty list.
        /// </summary>
        public List<ReturnedSalesBillItem> ReturnedSalesBillItem { get; set; } = new();
    }
}
