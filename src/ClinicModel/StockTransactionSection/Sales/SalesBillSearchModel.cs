namespace ClinicModel.StockTransactionSection.Sales
{
    /// <summary>
    /// Filters of the sales bill search and report; no store list means all of the user's stores.
    /// </summary>
    public class SalesBillSearchModel
    {
        public int Skip { get; set; }
        public int Take { get; set; }
        public string? Notes { get; set; }
        public int? Code { get; set; }
        public int? PatientId { get; set; }
        public int? DoctorId { get; set; }
        public List<int>? ClinicStockList { get; set; }
        public DateTime? ReleaseDateFrom { get; set; }
        public DateTime? ReleaseDateTo { get; set; }
    }
}
