namespace HealthyPlusCore.Models.PatientSection
{
    /// <summary>
    /// Filters of the inactive patients report: no treatment in the last InactiveMonths months, or,
    /// with UseAdvancedDateFilter, a last treatment between DateFrom and DateTo.
    /// </summary>
    public class InactivePatientSearchModel
    {
        public int InactiveMonths { get; set; } = 6;
        public bool UseAdvancedDateFilter { get; set; }
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        public List<int>? OperationList { get; set; }
        public List<int>? OperationCategoryList { get; set; }
        public float? TotalPaidFrom { get; set; }
        public float? TotalPaidTo { get; set; }
        public int Page { get; set; } = 1;
        public int RecordPerPage { get; set; } = 20;
        public int Skip => (Page - 1) * RecordPerPage;
        public int Take => RecordPerPage;
    }
}
