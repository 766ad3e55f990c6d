namespace HealthyPlusModel.MedicalStaffSection
{
    /// <summary>
    /// Days on which a doctor's working hours differ from the week's, or are cancelled.
    /// </summary>
    public class DoctorWorkingTimeException : BasicClinicUserTable
    {
        public int DoctorWorkingTimeExceptionId { get; set; }
        public int DoctorId { get; set; }
        public int? BranchId { get; set; }
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        public bool IsCancelled { get; set; }
        public TimeSpan? StartTime { get; set; }
        public TimeSpan? EndTime { get; set; }
        public string? Notes { get; set; }
    }
}
