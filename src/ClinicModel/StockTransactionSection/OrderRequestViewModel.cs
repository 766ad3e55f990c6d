/*
 * Order request header implementing ICodeInterface; unlike invoices, both its release date and its
 * line list are nullable and have no default, so either can be null.
 */
using HealthyPlusCore.Interface;

namespace ClinicModel.StockTransactionSection
{
    public class OrderRequestViewModel : ICodeInterface
    {
        public int? OrderRequestId { get; set; }
        public int? Code { get; set; }
        public DateTime? ReleaseDate { get; set; }
        public string? Notes { get; set; }
        public List<OrderRequestItemViewModel>? OrderRequestItem { get; set; }
        public List<int>? OrderRequestItem_Delete { get; set; }
    }
}
