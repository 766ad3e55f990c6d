namespace ClinicModel.StockTransactionSection
{
    /// <summary>
    /// What one store holds of one drug, in the drug's smallest unit.
    /// </summary>
    public class StocksBalanceViewModel
    {
        public int ClinicStockId { get; set; }
        public string StockName { get; set; } = "";
        public int DrugId { get; set; }
        public string DrugName { get; set; } = "";
        public float Quantity { get; set; }
    }
}
