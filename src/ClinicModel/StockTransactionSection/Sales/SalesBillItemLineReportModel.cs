namespace ClinicModel.StockTransactionSection.Sales
{
    /// <summary>
    /// One drug line of a sales bill net of its returns: sales at the discounted price, cost at
    /// the unit's cost.
    /// </summary>
    public class SalesBillItemLineReportModel
    {
        public string? DrugName { get; set; }
        public string? UnitName { get; set; }
        public float ItemPrice { get; set; }
        public float ItemDiscount { get; set; }
        public float NetCount { get; set; }
        public float LineSales { get; set; }
        public float LineCost { get; set; }
        public float LineNet { get; set; }
    }
}
