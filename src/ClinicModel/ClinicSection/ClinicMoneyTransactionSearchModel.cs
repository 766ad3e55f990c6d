namespace ClinicModel.ClinicSection
{
    /// <summary>
    /// Filters of the cash book searches and summaries; empty branch and locker lists mean all of
    /// the user's.
    /// </summary>
    public class ClinicMoneyTransactionSearchModel
    {
        public int Skip { get; set; }
        public int Take { get; set; }
        public int? ClinicMoneyTransactionId { get; set; }
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        public List<int> ClinicBranchList { get; set; } = new();
        public List<int> ClinicLockerList { get; set; } = new();
        public bool? IsIncome { get; set; }
        public bool? IsExpenses { get; set; }
        public List<int> ClinicExpenseCategoryList { get; set; } = new();
        public List<int> VisitTypeList { get; set; } = new();
        public List<int> PatientList { get; set; } = new();
        public List<int> AppointmentStatusList { get; set; } = new();
    }
}
