/*
 * The report result: the main period, an optional comparison with per-line variances, a trend
 * series, and the expense category ids selected.
 */
namespace ClinicModel.ClinicSection
{
    public class ProfitLossReportResponseModel
    {
        public List<int> SelectedExpenseCategoryIds { get; set; } = new();
        public ProfitLossSummaryModel Primary { get; set; } = new();
        public ProfitLossSummaryModel? Comparison { get; set; }
        public List<ProfitLossVarianceModel> Variances { get; set; } = new();
        public List<ProfitLossTrendPointModel> Trend { get; set; } = new();
    }
}
