namespace ClinicModel.PatientSection.Lookup
{
    /// <summary>
    /// Filters of a company's account; an empty branch list means all of the user's branches.
    /// </summary>
    public class CompanyMoneyTransactionsSearchModel
    {
        public int? CompanyId { get; set; }
        public List<int>? ClinicBranchList { get; set; }
        public string? Notes { get; set; }
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        public int Skip { get; set; }
        public int Take { get; set; } = 20;
    }
}
