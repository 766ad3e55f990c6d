namespace ClinicModel.OperationRecordSection
{
    public class OperationRecordStatisticsSearchModel
    {
        /// <summary>The grouping, the suffix of the stored procedure: ByOperationCategory, ByDoctor or ByOperation.</summary>
        public string? Type { get; set; }
        public int? ClinicBranchId { get; set; }
        public DateTime? OperationDateFrom { get; set; }
        public DateTime? OperationDateTo { get; set; }
    }
}
