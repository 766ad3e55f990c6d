namespace ClinicModel.MedicalStaffSection
{
    public class DoctorMoneyTransactionSearchModel
    {
        public int? DoctorId { get; set; }
        /// <summary>Branches to search; none means every branch the user may see.</summary>
        public List<int>? ClinicBranchList { get; set; }
        public string? Notes { get; set; }
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        public int Skip { get; set; }
        public int Take { get; set; }
    }
}
