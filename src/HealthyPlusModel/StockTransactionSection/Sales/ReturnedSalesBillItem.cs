namespace HealthyPlusModel.StockTransactionSection.Sales
{
    /// <summary>
    /// How many of a sales bill line were given back.
    /// </summary>
    public class ReturnedSalesBillItem
    {
        public int ReturnedSalesBillItemId { get; set; }
        public int ReturnedSalesBillId { get; set; }
        public int SalesBillItemId { get; set; }
        public SalesBillItem SalesBillItem { get; set; } = null!;
        public float Count { get; set; }
    }
}
