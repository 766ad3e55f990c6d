/*
 * One point of the trend series: a labelled period with required bounds and four figures for it.
 */
namespace ClinicModel.ClinicSection
{
    public class ProfitLossTrendPointModel
    {
        public string Label { get; set; } = "";
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        public float NetRevenue { get; set; }
        public float GrossProfit { get; set; }
        public float NetProfit { get; set; }
        public float TotalOperatingExpenses { get; set; }
    }
}
