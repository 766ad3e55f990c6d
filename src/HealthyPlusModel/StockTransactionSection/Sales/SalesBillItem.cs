namespace HealthyPlusModel.StockTransactionSection.Sales
{
    /// <summary>
    /// A line of a sales bill: how many were sold, at what price and discount each.
    /// </summary>
    public class SalesBillItem
    {
        public int SalesBillItemId { get; set; }
        public int SalesBillId { get; set; }
        public float Count { get; set; }
        public float ItemPrice { get; set; }
        public float ItemDiscount { get; set; }
    }
}
