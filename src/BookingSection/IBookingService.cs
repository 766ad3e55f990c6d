/*
 * Declares the booking service contract. It extends the generic per-clinic CRUD contract with
 * booking search, reserved-time lookup, status changes, confirmation messages, reservation numbers
 * and booking reports. Most members take a clinic id and a clinic user id, which scope each call
 * to one clinic and its caller.
 */
using ClinicModel.BookingSection;
using ClinicModel.ClinicUserSection;
using ClinicModel.ManagementReportSection;
using ClinicService.ManagementReportSection;
using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Models;
using HealthyPlusCore.Models.BookingSection;
using HealthyPlusModel.BookingSection;
using HealthyPlusModel.ManagementReportSection;

namespace ClinicService.BookingSection
{
    public interface IBookingService : IBaseBusinessService<Booking, BookingViewModel>
    {
        Task<SearchResponseViewModel> Search(BookingSearchModel model, int clinicId, string clinicUserId);
        Task<object> ReservedTime(BookingSearchModel model, int clinicId, string clinicUserId);
        /// <summary>
        /// The status id comes before the booking id, and both are int, so passing them in swapped
        /// order still compiles.
        /// </summary>
        Task<BookingViewModel> ChangeBookingStatus(int bookingStatusId, int bookingIdint, int clinicId, string clinicUserId);
        Task<bool> SendBookingConfirmMessage(int id, int clinicId, string clinicUserId);
        Task SendBookingConfirmMessageOrThrow(int id, int clinicId, string clinicUserId);
        Task<bool> RemoveLinkWithOperationRecord(int bookingOperationId, int clinicId, string clinicUserId);
        /// <summary>
        /// This overload works on a date instead of a booking id and returns object rather than
        /// bool; isScheduled is false when omitted.
        /// </summary>
        Task<object> SendBookingConfirmMessage(DateTime date, int clinicId, string clinicUserId, bool isScheduled = false);
        /// <summary>
        /// Takes only a cancellation token, with no clinic or user id, unlike the other members.
        /// </summary>
        Task ProcessDueConfirmMessagesAsync(CancellationToken cancellationToken);
        /// <summary>
        /// Takes the booking reference as a string and no clinic id.
        /// </summary>
        Task<bool> Confirm(string id);
        /// <summary>
        /// The result is a nullable int, so callers must handle null.
        /// </summary>
        Task<int?> GenerateReservationNumber(int clinicRoomId, DateTime date, int clinicId);
        /// <summary>
        /// The booking id is nullable, and the number is checked against room, date and clinic, the
        /// same keys used to generate it.
        /// </summary>
        Task<bool> IsReservationNumberAvailable(int? bookingId, int clinicRoomId, DateTime date, int reservationNumber, int clinicId);
        Task<SearchResponseViewModel> StatusDurationReport(BookingSearchModel model, int clinicId, string clinicUserId);
        Task<SearchResponseViewModel> DoneWithoutOperationReport(BookingSearchModel model, int clinicId, string clinicUserId);
        Task<ManagementReportSendResultViewModel> SendDoneWithoutOperationReportWhatsApp(BookingSearchModel model, int clinicId, string clinicUserId);
    }
}
