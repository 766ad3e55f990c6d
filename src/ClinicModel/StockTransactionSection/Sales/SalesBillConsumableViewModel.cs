/*
 * A priced consumable on a sales bill, implementing ICodeInterface; SalesBillItemId is nullable,
 * so a consumable need not name a bill line.
 */
using HealthyPlusCore.Interface;

namespace ClinicModel.StockTransactionSection.Sales
{
    public class SalesBillConsumableViewModel : ICodeInterface
    {
        public int? SalesBillConsumableId { get; set; }
        public int? Code { get; set; }
        public int SalesBillId { get; set; }
        public int? SalesBillItemId { get; set; }
        public string? Title { get; set; }
        public float Price { get; set; }
    }
}
