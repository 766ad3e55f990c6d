/*
 * Carries the fields of StockConsumptionRow except SourceType and DrugId, so an exported line does
 * not show whether a treatment record or a sale used the drug.
 */
namespace HealthyPlusCore.Models.StockTransactionSection
{
    /// <summary>
    /// A row of the stock consumption Excel export.
    /// </summary>
    public class StockConsumptioneReportModel
    {
        public float Count { get; set; }
        public string DrugName { get; set; } = "";
        /// <summary>
        /// Starts empty rather than null, as DoctorName does, unlike the matching fields of
        /// StockConsumptionRow.
        /// </summary>
        public string DrugCompany { get; set; } = "";
        public string? UnitName { get; set; }
        public string? PatientName { get; set; }
        public string DoctorName { get; set; } = "";
        public string? OperationName { get; set; }
        public DateTime OperationDate { get; set; }
        public string OperationTime { get; set; } = "";
        public decimal? CostInStore { get; set; }
    }
}
