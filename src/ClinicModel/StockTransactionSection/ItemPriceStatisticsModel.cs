namespace ClinicModel.StockTransactionSection
{
    /// <summary>
    /// A purchase line's price, and FinalItemPrice, its net price per smallest unit.
    /// </summary>
    public class ItemPriceStatisticsModel
    {
        public int DrugUnitId { get; set; }
        public float Count { get; set; }
        public float ItemPrice { get; set; }
        public float ItemDiscount { get; set; }
        public float Price { get; set; }
        public float FinalItemPrice { get; set; }
    }
}
