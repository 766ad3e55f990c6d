/*
 * A dated exception to a doctor's working times between DateFrom and DateTo. It has an optional
 * branch, an IsCancelled flag, optional start and end times of day, and notes.
 */
using HealthyPlusCore.Interface;

namespace ClinicModel.MedicalStaffSection
{
    public class DoctorWorkingTimeExceptionViewModel : ICodeInterface
    {
        public int? DoctorWorkingTimeExceptionId { get; set; }
        public int? Code { get; set; }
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
