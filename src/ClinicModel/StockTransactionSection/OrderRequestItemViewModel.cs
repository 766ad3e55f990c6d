/*
 * One requested line: a drug in a given drug unit, with a float count and optional notes.
 */
namespace ClinicModel.StockTransactionSection
{
    public class OrderRequestItemViewModel
    {
        public int OrderRequestItemId { get; set; }
        public int? Code { get; set; }
        public int DrugId { get; set; }
        public int DrugUnitId { get; set; }
        public float Count { get; set; }
        public string? Notes { get; set; }
    }
}
