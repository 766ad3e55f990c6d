/*
 * Skip and Take paging plus optional notes, code, patient and date-range filters for returned
 * sales bills.
 */
namespace ClinicModel.StockTransactionSection.Sales
{
    public class ReturnedSalesBillSearchModel
    {
        public int Skip { get; set; }
        public int Take { get; set; }
        public string? Notes { get; set; }
        public int? Code { get; set; }
        public int? PatientId { get; set; }
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
    }
}
