using HealthyPlusCore.Interface;

namespace ClinicModel.MedicalStaffSection
{
    /// <summary>
    /// A doctor with its fee ratios, operation times, working times and exceptions; the *_Delete
    /// lists carry the ids of child rows an edit removes.
    /// </summary>
    public class DoctorViewModel : ICodeInterface
    {
        public int? DoctorId { get; set; }
        public int? Code { get; set; }
        public string Name { get; set; } = "";
        public bool IsActive { get; set; }
        public string? Email { get; set; }
        public string? Mobile { get; set; }
        public string? Telephone { get; set; }
        public int? GenderId { get; set; }
        public bool? RatioBasedPulsesNumber { get; set; }
        public float? PulsePrice { get; set; }
        public float? PulseRatio { get; set; }
        public List<DoctorOperationRatioViewModel>? DoctorOperationRatio { get; set; }
        public List<int>? DoctorOperationRatio_Delete { get; set; }
        public List<DoctorOperationTimeViewModel>? DoctorOperationTime { get; set; }
        public List<int>? DoctorOperationTime_Delete { get; set; }
        public List<DoctorWorkingTimeViewModel>? DoctorWorkingTime { get; set; }
        public List<int>? DoctorWorkingTime_Delete { get; set; }
        public List<DoctorWorkingTimeExceptionViewModel>? DoctorWorkingTimeException { get; set; }
        public List<int>? DoctorWorkingTimeException_Delete { get; set; }
        public List<int> DoctorMedicalSpecialityList { get; set; } = new();
        /// <summary>The doctor's login (user name, registration date), when there is one.</summary>
        public object? DoctorUserObj { get; set; }
        /// <summary>Whether the doctor sees patient numbers (set on the login).</summary>
        public bool EnableDoctorToShowPatientNumber { get; set; }
    }
}
