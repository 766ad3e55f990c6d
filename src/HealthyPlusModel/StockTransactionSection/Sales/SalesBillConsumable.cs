namespace HealthyPlusModel.StockTransactionSection.Sales
{
    /// <summary>
    /// A consumable given out with a sales bill, at its cost.
    /// </summary>
    public class SalesBillConsumable
    {
        public int SalesBillConsumableId { get; set; }
        public int SalesBillId { get; set; }
        public string? Title { get; set; }
        public float Price { get; set; }
    }
}
