namespace ClinicModel.StockTransactionSection
{
    /// <summary>
    /// Stock on hand of one drug and expiry date: Quantity in its smallest unit, CountWithUnits
    /// spelled out in its units, largest first.
    /// </summary>
    public class StockTransactionActualViewModel
    {
        public int DrugId { get; set; }
        public int DrugCode { get; set; }
        public string DrugName { get; set; } = "";
        public DateTime? ExpirationDate { get; set; }
        public float Quantity { get; set; }
        public string CountWithUnits { get; set; } = "";
    }
}
