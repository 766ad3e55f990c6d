namespace HealthyPlusCore.Models.PatientSection
{
    /// <summary>
    /// Filters of the patient payments search; unset filters match every payment of the clinic.
    /// </summary>
    public class PatientMoneyTransactionSearchModel
    {
        public int? PatientId { get; set; }
        public int? ClinicBranchId { get; set; }
        public int? Code { get; set; }
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        public int Skip { get; set; }
        public int Take { get; set; } = 20;
    }
}
