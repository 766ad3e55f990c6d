/*
 * Holds a doctor: their names, contact details, gender id, whether they are active and receive rep
 * visits, laser pulse pay settings, an optional login, and lists of their share ratios, operation
 * times, weekly hours, date exceptions and specialities.
 */
namespace HealthyPlusModel.MedicalStaffSection
{
    public class Doctor : BasicClinicUserTable
    {
        public int DoctorId { get; set; }
        /// <summary>
        /// Name is required, while NameAr and NameEn are optional alternatives.
        /// </summary>
        public string Name { get; set; } = "";
        public string? NameAr { get; set; }
        public string? NameEn { get; set; }
        public bool IsActive { get; set; }
        public bool AcceptsRepVisits { get; set; }
        public string? Email { get; set; }
        public string? Mobile { get; set; }
        public string? Telephone { get; set; }
        public int? GenderId { get; set; }
        /// <summary>Laser records pay the doctor by pulses: PulsePrice a pulse, of which PulseRatio percent.</summary>
        public bool? RatioBasedPulsesNumber { get; set; }
        public float? PulsePrice { get; set; }
        public float? PulseRatio { get; set; }
        public DoctorUser? DoctorUser { get; set; }
        /// <summary>
        /// These lists start empty rather than null, so items can be added before anything is
        /// loaded.
        /// </summary>
        public List<DoctorOperationRatio> DoctorOperationRatio { get; set; } = new();
        public List<DoctorOperationTime> DoctorOperationTime { get; set; } = new();
        public List<DoctorWorkingTime> DoctorWorkingTime { get; set; } = new();
        public List<DoctorWorkingTimeException> DoctorWorkingTimeException { get; set; } = new();
        public List<DoctorMedicalSpeciality> DoctorMedicalSpeciality { get; set; } = new();
    }
}
