namespace ClinicModel.ClinicSection
{
    /// <summary>
    /// One row behind a line of the profit and loss report.
    /// </summary>
    public class ProfitLossDetailRowModel
    {
        public int Id { get; set; }
        public int? Code { get; set; }
        public DateTime TransactionDate { get; set; }
        public string Title { get; set; } = "";
        public float Amount { get; set; }
        public string? Notes { get; set; }
        public string? BranchName { get; set; }
        public string? LockerName { get; set; }
    }
}
