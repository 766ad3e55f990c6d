namespace ClinicModel.ManagementReportSection
{
    /// <summary>
    /// What a report send did: the numbers it went to, those that failed, and why.
    /// </summary>
    public class ManagementReportSendResultViewModel
    {
        public int RowCount { get; set; }
        public List<string> SentTo { get; set; } = new();
        public List<string> FailedTo { get; set; } = new();
        public bool AlreadySent { get; set; }
        public List<string> Errors { get; set; } = new();
    }
}
