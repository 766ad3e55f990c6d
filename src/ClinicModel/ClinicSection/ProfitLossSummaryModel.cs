/*
 * Each section of the statement pairs a line list with a total field, and the class itself
 * computes nothing.
 */
namespace ClinicModel.ClinicSection
{
    /// <summary>
    /// The profit and loss statement of one period.
    /// </summary>
    public class ProfitLossSummaryModel
    {
        /// <summary>
        /// Label names the period for display; its two date bounds may be null.
        /// </summary>
        public string Label { get; set; } = "";
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        public List<ProfitLossLineModel> RevenueLines { get; set; } = new();
        public float TotalRevenue { get; set; }
        public List<ProfitLossLineModel> ReturnLines { get; set; } = new();
        public float TotalReturns { get; set; }
        public float NetRevenue { get; set; }
        public List<ProfitLossLineModel> DirectCostLines { get; set; } = new();
        public float TotalDirectCost { get; set; }
        public float GrossProfit { get; set; }
        public List<ProfitLossLineModel> ExpenseLines { get; set; } = new();
        public float TotalExpenses { get; set; }
        public float DoctorPayments { get; set; }
        public List<ProfitLossLineModel> OperatingExpenseLines { get; set; } = new();
        public float TotalOperatingExpenses { get; set; }
        public float NetProfit { get; set; }
        /// <summary>
        /// The three percentages are plain floats filled by the report code, and nothing here keeps
        /// them in step with the totals.
        /// </summary>
        public float GrossMarginPercent { get; set; }
        public float NetMarginPercent { get; set; }
        public float ExpenseRatioPercent { get; set; }
    }
}
