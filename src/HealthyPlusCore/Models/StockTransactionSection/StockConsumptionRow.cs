namespace HealthyPlusCore.Models.StockTransactionSection
{
    /// <summary>
    /// One drug line used on a treatment record (or sold), with its cost at the store's price.
    /// </summary>
    public class StockConsumptionRow
    {
        public StockConsumptionSourceType SourceType { get; set; }
        public int DrugId { get; set; }
        public string DrugName { get; set; } = "";
        public string? DrugCompany { get; set; }
        public string? UnitName { get; set; }
        public float Count { get; set; }
        public string? PatientName { get; set; }
        public string? DoctorName { get; set; }
        public string? OperationName { get; set; }
        public DateTime OperationDate { get; set; }
        public string OperationTime { get; set; } = "";
        public decimal? CostInStore { get; set; }
    }
}
