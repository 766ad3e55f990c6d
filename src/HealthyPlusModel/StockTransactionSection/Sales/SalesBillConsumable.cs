namespace HealthyPlusModel.StockTransactionSection.Sales
{
    /// <summary>
    /// A consumable given out with a sales bill, at its cost.
    /// </summary>
    public class SalesBillConsumable : BasicClinicUserTable
    {
        public int SalesBillConsumableId { get; set; }
        public int SalesBillId { get; set; }
        /// <summary>Set on the line made for a sold drug; a consumable added by hand has none.</summary>
        public int? SalesBillItemId { get; set; }
        public string? Title { get; set; }
        public float Price { get; set; }
        public SalesBillItem? SalesBillItem { get; set; }
    }
}
