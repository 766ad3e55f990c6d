using HealthyPlusCore.Enums;

namespace HealthyPlusModel.ManagementReportSection
{
    /// <summary>
    /// One scheduled send of a report for one day: how many messages were due, sent and failed.
    /// </summary>
    public class ManagementReportLog
    {
        public int ManagementReportLogId { get; set; }
        public int ClinicId { get; set; }
        public ManagementReportTypeEnum ReportType { get; set; }
        public DateTime ReportDate { get; set; }
        public int TotalCount { get; set; }
        public int SentCount { get; set; }
        public int FailedCount { get; set; }
        public ManagementReportLogStatusEnum Status { get; set; }
        public string? FailureReasons { get; set; }
        public DateTime CreatedDate { get; set; }
    }
}
