namespace HealthyPlusModel.ClinicSection
{
    /// <summary>
    /// A visit of the current day, not yet posted to the cash book.
    /// </summary>
    public class ClinicCompanyVisitType
    {
        public int ClinicCompanyVisitTypeId { get; set; }
        public int CompanyVisitTypeId { get; set; }
        public int ClinicBranchId { get; set; }
        public int ClinicLockerId { get; set; }
        public int VisitTypeId { get; set; }
        public int? PatientId { get; set; }
        public int AppointmentStatusId { get; set; }
        public int? MoneyNumberOfItem { get; set; }
        public float? Price { get; set; }
    }
}
