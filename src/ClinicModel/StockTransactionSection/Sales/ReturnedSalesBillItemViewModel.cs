/*
 * A sales return line tied to one sales bill line through SalesBillItemId, with a float count,
 * unit price and notes.
 */
namespace ClinicModel.StockTransactionSection.Sales
{
    public class ReturnedSalesBillItemViewModel
    {
        public int ReturnedSalesBillItemId { get; set; }
        public int? Code { get; set; }
        public int SalesBillItemId { get; set; }
        public float Count { get; set; }
        public float ItemPrice { get; set; }
        public string? Notes { get; set; }
    }
}
