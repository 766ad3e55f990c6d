namespace HealthyPlusModel.MedicalStaffSection
{
    /// <summary>
    /// A doctor's weekly working hours on one day (0 Sunday to 6 Saturday) in a branch.
    /// </summary>
    public class DoctorWorkingTime : BasicClinicUserTable
    {
        public int DoctorWorkingTimeId { get; set; }
        public int? DoctorId { get; set; }
        public Doctor? Doctor { get; set; }
        public int DayOfWeek { get; set; }
        public TimeSpan StartTime { get; set; }
        public TimeSpan EndTime { get; set; }
        public int? BranchId { get; set; }
    }
}
