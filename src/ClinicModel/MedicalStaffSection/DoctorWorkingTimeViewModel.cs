/*
 * A doctor's regular working hours on one weekday, with start and end times of day and an optional
 * branch.
 */
using HealthyPlusCore.Interface;

namespace ClinicModel.MedicalStaffSection
{
    public class DoctorWorkingTimeViewModel : ICodeInterface
    {
        public int? DoctorWorkingTimeId { get; set; }
        public int? Code { get; set; }
        public int? DoctorId { get; set; }
        public int DayOfWeek { get; set; }
        public TimeSpan StartTime { get; set; }
        public TimeSpan EndTime { get; set; }
        public int? BranchId { get; set; }
    }
}
