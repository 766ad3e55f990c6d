using HealthyPlusCore.Enums.Table;
using HealthyPlusModel.MedicalStaffSection;
using HealthyPlusModel.PatientSection;

namespace HealthyPlusModel.BookingSection
{
    /// <summary>
    /// An appointment of a patient with a doctor: at a time (IsTime) or by a queue number in a room.
    /// </summary>
    public class Booking : BasicClinicUserTable
    {
        public int BookingId { get; set; }
        public DateTime Date { get; set; }
        public int DoctorId { get; set; }
        public Doctor? Doctor { get; set; }
        public int? PatientId { get; set; }
        public Patient? Patient { get; set; }
        public string? PatientName { get; set; }
        public string? SearchPatientName { get; set; }
        public string? PatientPhone { get; set; }
        public int? ClinicBranchId { get; set; }
        public int? ClinicRoomId { get; set; }
        public int BookingStatusId { get; set; }
        public bool IsTime { get; set; }
        public string? StartTime { get; set; }
        public string? EndTime { get; set; }
        public int? ReservationNumber { get; set; }
        public string? Notes { get; set; }
        public DateTime? AdmittedDate { get; set; }
        public DateTime? DoneDate { get; set; }
        public DateTime? NoShowDate { get; set; }
        public string? ConfirmedId { get; set; }
        public bool WasCanceled { get; set; }
        /// <summary>When the confirmation message went out; default while none has.</summary>
        public DateTime ReservationMessageSentDate { get; set; }
        /// <summary>The id in the confirmation link the patient opens.</summary>
        public string? ConfirmLinkId { get; set; }
        public AutoCorrectPatientIdByEnum? AutoCorrectPatientIdBy { get; set; }
        public List<BookingOperation> BookingOperation { get; set; } = new();
    }
}
