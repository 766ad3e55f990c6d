namespace ClinicModel.StockTransactionSection.Sales
{
    /// <summary>
    /// The sums of the sales report over every bill the search finds.
    /// </summary>
    public class SalesBillRecordReportTotalModel
    {
        public float TotalSales { get; set; }
        public float TotalCost { get; set; }
        public float CenterNet { get; set; }
        public float TotalPaid { get; set; }
        public float OverdueReceivables { get; set; }
    }
}
