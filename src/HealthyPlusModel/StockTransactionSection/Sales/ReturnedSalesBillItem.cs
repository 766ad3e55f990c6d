namespace HealthyPlusModel.StockTransactionSection.Sales
{
    /// <summary>
    /// A quantity of one sales bill line brought back by the patient, in that line's unit.
    /// </summary>
    public class ReturnedSalesBillItem : BasicClinicUserTable
    {
        public int ReturnedSalesBillItemId { get; set; }
        public int ReturnedSalesBillId { get; set; }
        public ReturnedSalesBill ReturnedSalesBill { get; set; } = null!;
        public int SalesBillItemId { get; set; }
        public SalesBillItem SalesBillItem { get; set; } = null!;
        public float Count { get; set; }
        public float ItemPrice { get; set; }
        public string? Notes { get; set; }
    }
}
