/*
 * Sends booking confirmation messages for one clinic and day, then reports which were sent and
 * which failed. Bookings are loaded from the database and sent one at a time through
 * SendBookingConfirmMessageOrThrow. An exception on one booking is logged and recorded, and the
 * loop moves on to the next. When isScheduled is true, an existing confirm-send log for the clinic
 * and date ends the run early. Otherwise a new log is saved afterwards with the counts and a
 * status.
 */
using ClinicModel.BookingSection;
using HealthyPlusCore.Enums;
using HealthyPlusCore.Helpers;
using HealthyPlusModel.BookingSection;
using Microsoft.EntityFrameworkCore;

namespace ClinicService.BookingSection;

public partial class BookingService : BaseBusinessService<Booking, BookingViewModel>, IBookingService
{
    public async Task<object> SendManicReport(int clinicId, DateTime date, List<BookingViewModel> bookings, string clinicUserId, bool isScheduled = false)
    {
        // The date is passed through ResetTime once, so the log lookup, the s.Date filter and the
        // saved log all use the same value.
        date = date.ResetTime();
        if (isScheduled)
        {
            bool exists = await HasConfirmSendLogAsync(clinicId, date).ConfigureAwait(continueOnCapturedContext: false);

            if(exists)
            {
                return new { Sent = Array.Empty<object>(), Failed = Array.Empty<object>(), AlreadySent = true };
            }
        }

        // Only bookings with no ReservationMessageSentDate and status 1 are picked, so bookings
        // that already have a sent date are left out.
        var freshBookings = await db.Bookings
            .Where(s => s.ClinicId == clinicId && s.ReservationMessageSentDate == default && s.Date == date && s.BookingStatusId == 1)
            .ToListAsync().ConfigureAwait(continueOnCapturedContext: false);

        var sentIds       = new List<int>();
        var failedReasons = new Dictionary<int, string>(); // bookingId → reason

        foreach (Booking booking in freshBookings)
        {
            try
            {
                await SendBookingConfirmMessageOrThrow(booking.BookingId, clinicId, clinicUserId).ConfigureAwait(continueOnCapturedContext: false);
                sentIds.Add(booking.BookingId);
            }
            catch (Exception ex)
            {
                await LogError(ex, booking.BookingId).ConfigureAwait(continueOnCapturedContext: false);

                // Failures are keyed by booking ID, which later matches each failed row to its
                // exception message.
                failedReasons[booking.BookingId] = ex.Message;
            }
        }

        if (isScheduled)
        {
            // Status example: 0 fresh bookings gives Skipped, 5 fresh with 0 sent gives Failure,
            // and 5 fresh with 3 sent gives Success, even though 2 failed.
            ManagementReportLogStatusEnum status = sentIds.Count > 0
                ? ManagementReportLogStatusEnum.Success
                : freshBookings.Count == 0
                    ? ManagementReportLogStatusEnum.Skipped
                    : ManagementReportLogStatusEnum.Failure;

            // At most three failure messages are joined with "; " for the log.
            string? failureReasons = failedReasons.Count > 0
                ? string.Join("; ", failedReasons.Values.Take(3))
                : null;

            await SaveConfirmSendLogAsync(clinicId, date, freshBookings.Count, sentIds.Count, failedReasons.Count, status, failureReasons).ConfigureAwait(continueOnCapturedContext: false);
        }

        // The sent rows are read again by ID so the result carries doctor and patient details; an
        // empty ID list yields an empty list.
        var sent = await db.Bookings
            .Include(s => s.Patient)
            .Include(s => s.Doctor)
            .Where(s => s.ClinicId == clinicId && sentIds.Contains(s.BookingId))
            .Select(s => new
            {
                s.BookingId, s.Code,
                Doctor = new { s.DoctorId, Name = s.Doctor!.Name, Code = s.Doctor.Code },
                Patient = s.Patient == null ? null : new{ s.PatientId, FullName = s.Patient.FullName, Mobile = s.Patient.Mobile, Code = s.Patient.Code },
                s.PatientPhone, s.PatientName
            })
            .ToListAsync().ConfigureAwait(continueOnCapturedContext: false);

        var failedIds = failedReasons.Keys.ToList();
        var failedBookings = await db.Bookings
            .Include(s => s.Patient)
            .Include(s => s.Doctor)
            .Where(s => s.ClinicId == clinicId && failedIds.Contains(s.BookingId))
            .Select(s => new
            {
                s.BookingId, s.Code,
                Doctor = new { s.DoctorId, Name = s.Doctor!.Name, Code = s.Doctor.Code },
                Patient = s.Patient == null ? null : new{ s.PatientId, FullName = s.Patient.FullName, Mobile = s.Patient.Mobile, Code = s.Patient.Code },
                s.PatientPhone, s.PatientName
            })
            .ToListAsync().ConfigureAwait(continueOnCapturedContext: false);

        // Each failed ID came from failedReasons, so the dictionary lookup finds its reason.
        var failed = failedBookings.Select(x => new
        {
            x.BookingId, x.Code, x.Doctor, x.Patient, x.PatientPhone, x.PatientName,
            Reason = failedReasons[x.BookingId]
        }).ToList();

        // Unlike the early return, this result has no AlreadySent member.
        return new { Sent = sent, Failed = failed };
    }
}
