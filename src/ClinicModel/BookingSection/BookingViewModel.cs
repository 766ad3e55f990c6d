/*
 * Carries one booking between caller and booking service: patient, doctor, place, status and
 * either a time slot or a queue number.
 */
using HealthyPlusCore.Enums;
using HealthyPlusCore.Interface;

namespace ClinicModel.BookingSection
{
    public class BookingViewModel : ICodeInterface
    {
        /// <summary>
        /// Save edits only when the id is above zero, so a null or zero id inserts a new booking.
        /// </summary>
        public int? BookingId { get; set; }
        public int? Code { get; set; }
        public DateTime Date { get; set; }
        public int DoctorId { get; set; }
        public string? DoctorName { get; set; }
        public int? PatientId { get; set; }
        public string? PatientName { get; set; }
        public string? SearchPatientName { get; set; }
        public string? PatientPhone { get; set; }
        public int? ClinicBranchId { get; set; }
        /// <summary>
        /// SyncBookingBranchFromRoom replaces ClinicBranchId with the branch of this room when the
        /// clinic has the room.
        /// </summary>
        public int? ClinicRoomId { get; set; }
        public int BookingStatusId { get; set; }
        /// <summary>True: at StartTime-EndTime; false: by ReservationNumber in the room's queue.</summary>
        public bool? IsTime { get; set; }
        /// <summary>
        /// Times are text read with TimeSpan.TryParse, and a booking whose times don't parse is not
        /// checked for overlap.
        /// </summary>
        public string? StartTime { get; set; }
        public string? EndTime { get; set; }
        /// <summary>
        /// GenerateReservationNumber gives the highest number of that room and day plus one, so an
        /// empty day starts at 1.
        /// </summary>
        public int? ReservationNumber { get; set; }
        public string? Notes { get; set; }
        public List<int> OperationList { get; set; } = new();
        public object? LinkedOperationRecord { get; set; }
        public object? StatusLog { get; set; }
        /// <summary>
        /// Save acts as this user, or as an empty string when it is null.
        /// </summary>
        public string? CreatedId { get; set; }
        public UserTypeEnum? CreatedByType { get; set; }
        public UserTypeEnum? ModifiedByType { get; set; }
        public int? AssignedUserId { get; set; }
        public int? OfflineQueue { get; set; }
        public int? PatientTypeId { get; set; }
        public int? BookingTypeId { get; set; }
        public int? ParentId { get; set; }
    }
}
