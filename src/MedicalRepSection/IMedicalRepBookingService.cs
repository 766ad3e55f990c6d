using ClinicModel.MedicalRepSection;
using HealthyPlusCore.Models;
using HealthyPlusModel.MedicalRepSection;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ClinicService.MedicalRepSection
{
    /// <summary>
    /// Manages medical rep visit bookings including scheduling, status transitions,
    /// and greeting message generation.
    /// </summary>
    public interface IMedicalRepBookingService
        : IBaseBusinessService<MedicalRepBooking, MedicalRepBookingViewModel>
    {
        /// <summary>
        /// Searches medical rep bookings with comprehensive filtering.
        /// </summary>
        Task<SearchResponseViewModel> Search(MedicalRepBookingSearchModel model, int clinicId, string clinicUserId);

        /// <summary>
        /// Gets the live queue of medical rep bookings for the current day,
        /// bucketed by status (In Waiting Room / In Visit / Done / No Show).
        /// Mirrors BookingService.ReservedTime for the reservation queue.
        /// </summary>
        Task<object> ReservedTime(MedicalRepBookingSearchModel model, int clinicId, string clinicUserId);

        /// <summary>
        /// Gets available time slots for a specific doctor on a given date.
        /// Subtracts doctor working hours, break times, and already-booked slots.
        /// </summary>
        /// <param name="targetDate">The date to check availability for</param>
        /// <param name="doctorId">The doctor identifier</param>
        /// <param name="clinicId">The clinic identifier</param>
        /// <param name="clinicBranchId">The clinic branch identifier</param>
        Task<List<string>> GetAvailableTimeSlots(System.DateTime targetDate, int doctorId, int clinicId, int clinicBranchId);

        /// <summary>
        /// Changes the status of a medical rep booking.
        /// Also handles autocomplete of booking number/reservation number/order.
        /// </summary>
        Task<MedicalRepBookingViewModel> ChangeBookingStatus(int bookingStatusId, int bookingId, int clinicId, string clinicUserId);

        /// <summary>
        /// Checks whether a specific medical rep can visit a specific doctor on a specific date,
        /// based on the doctor's configured visit times. Returns true if the doctor
        /// has no configured times (no restrictions) or if the rep has no company
        /// (graceful fallback). Used by the public booking form to show a warning.
        /// </summary>
        Task<bool> ValidateRepCanVisitDoctor(int? medicalRepId, string repPhone, int doctorId, System.DateTime date, int clinicId);

        /// <summary>
        /// Generates the next reservation number for a given date and clinic room
        /// (max + 1), starting at 1 when none exist yet. Mirrors
        /// BookingService.GenerateReservationNumber. Used to auto-queue a
        /// public-booking medical rep visit (which carries a room + doctor).
        /// </summary>
        Task<int?> GenerateReservationNumber(int clinicRoomId, System.DateTime date, int clinicId);
    }
}
