using HealthyPlusModel.MedicalStaffSection;

namespace HealthyPlusModel.MedicalRepSection
{
    /// <summary>
    /// A weekly slot in which a doctor receives medical reps.
    /// </summary>
    public class DoctorRepVisitTime : BasicClinicUserTable
    {
        public int DoctorRepVisitTimeId { get; set; }
        public int DoctorId { get; set; }
        public Doctor? Doctor { get; set; }
        public DayOfWeek DayOfWeek { get; set; }
        public TimeSpan FromTime { get; set; }
        public TimeSpan ToTime { get; set; }
    }
}
