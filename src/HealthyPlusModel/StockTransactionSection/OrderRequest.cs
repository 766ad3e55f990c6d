/*
 * Holds an order request with an optional release date and notes, with its drug lines kept as
 * OrderRequestItem rows.
 */
namespace HealthyPlusModel.StockTransactionSection
{
    public class OrderRequest : BasicClinicUserTable
    {
        public int OrderRequestId { get; set; }
        public DateTime? ReleaseDate { get; set; }
        public string? Notes { get; set; }
        public List<OrderRequestItem> OrderRequestItem { get; set; } = new();
    }
}
