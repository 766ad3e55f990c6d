namespace ClinicModel.StockTransactionSection.Sales
{
    /// <summary>
    /// One line of a sales bill receipt: the count still not returned, the unit price and
    /// discount, and the line total after discount.
    /// </summary>
    public class SalesBillDetailsReportModel
    {
        public int DrugCode { get; set; }
        public string DrugName { get; set; } = "";
        public string? DrugUnit { get; set; }
        public string? Barcode { get; set; }
        public float Count { get; set; }
        public float ItemPrice { get; set; }
        public float ItemDiscount { get; set; }
        public float Total { get; set; }
    }
}
