namespace ClinicModel.StockTransactionSection.Sales
{
    /// <summary>
    /// A sold line; the discount is given either as an amount per unit or, with IsPercentage,
    /// as ItemDiscountPercentage of ItemPrice.
    /// </summary>
    public class SalesBillItemViewModel
    {
        public int SalesBillItemId { get; set; }
        public int? Code { get; set; }
        public int DrugId { get; set; }
        public int DrugUnitId { get; set; }
        public float Count { get; set; }
        public float ItemPrice { get; set; }
        public float ItemDiscount { get; set; }
        public float ItemDiscountPercentage { get; set; }
        public bool IsPercentage { get; set; }
        public string? Notes { get; set; }
        public DateTime? ExpirationDate { get; set; }
    }
}
