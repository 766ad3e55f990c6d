/*
 * Skip and Take paging with optional notes, code and release-date range filters for order
 * requests.
 */
namespace ClinicModel.StockTransactionSection
{
    public class OrderRequestSearchModel
    {
        public int Skip { get; set; }
        public int Take { get; set; }
        public string? Notes { get; set; }
        public int? Code { get; set; }
        public DateTime? ReleaseDateFrom { get; set; }
        public DateTime? ReleaseDateTo { get; set; }
    }
}
