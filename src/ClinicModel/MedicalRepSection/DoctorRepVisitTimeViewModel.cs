/*
 * A weekly slot when medical reps may visit a doctor: the doctor, a weekday, and a from and to
 * time of day.
 */
using HealthyPlusCore.Interface;

namespace ClinicModel.MedicalRepSection
{
    public class DoctorRepVisitTimeViewModel : ICodeInterface
    {
        public int DoctorRepVisitTimeId { get; set; }
        public int? Code { get; set; }
        public int DoctorId { get; set; }
        public string? DoctorName { get; set; }
        /// <summary>0 (Sunday) to 6 (Saturday), as <see cref="System.DayOfWeek"/>.</summary>
        public int DayOfWeek { get; set; }
        /// <summary>
        /// FromTime and ToTime are times of day held as TimeSpan.
        /// </summary>
        public TimeSpan FromTime { get; set; }
        public TimeSpan ToTime { get; set; }
    }
}
