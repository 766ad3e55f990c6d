/*
 * Sends patients a WhatsApp request to confirm their booking and records their answer. For one
 * booking, SendBookingConfirmMessage wraps the throwing version. That version needs the booking's
 * phone, an active sender and the clinic's booking config, gives the booking a link id and fills
 * the message template. It stores the send time only after the message goes out.
 * ProcessDueConfirmMessagesAsync visits the clinics that have a booking config and, once a
 * clinic's hour has passed, hands the next day to the date overload. Confirm takes the link id
 * back from the patient and moves a Booked booking to Confirmed, with a status log and a history
 * entry.
 */
using System.Globalization;
using HealthyPlusCore.Enums;
using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Models.ClinicSection.ClinicConfig;
using HealthyPlusModel.BookingSection;
using HealthyPlusModel.ManagementReportSection;
using Microsoft.EntityFrameworkCore;

namespace ClinicService.BookingSection;

/// <summary>
/// Confirmation messages: a WhatsApp message from the clinic's sender with a link whose id the
/// patient confirms through.
/// </summary>
public partial class BookingService
{
    /// <summary>
    /// Any exception from the send is logged with the booking id and turned into false, so the
    /// caller gets a result instead of an exception.
    /// </summary>
    public async Task<bool> SendBookingConfirmMessage(int id, int clinicId, string clinicUserId)
    {
        try
        {
            await SendBookingConfirmMessageOrThrow(id, clinicId, clinicUserId);
            return true;
        }
        catch (Exception ex)
        {
            await LogError(ex, id);
            return false;
        }
    }

    public async Task SendBookingConfirmMessageOrThrow(int id, int clinicId, string clinicUserId)
    {
        // The clinic filter makes a booking of another clinic count as not found, and a missing
        // booking throws.
        var booking = await db.Bookings.Include(s => s.Doctor).Include(s => s.Patient).FirstOrDefaultAsync(s => s.BookingId == id && s.ClinicId == clinicId)
            ?? throw new Exception("Booking Not Found");
        // A phone typed on the booking wins over the patient record's mobile; a blank or
        // whitespace value counts as none.
        var mobile = booking.PatientPhone ?? booking.Patient?.Mobile;
        if (string.IsNullOrWhiteSpace(mobile))
        {
            throw new Exception("The booking has no phone number");
        }
        // The sender is checked before the booking is touched, so a clinic without one leaves no
        // new link id behind.
        var credentials = await ClinicSenderCredentials(clinicId) ?? throw new Exception("The clinic has no active WhatsApp sender");
        var config = await ClinicConfig<BookingConfig>(clinicId, ClinicConfigTypeEnum.Booking);

        // The link id is made only once, so a resend reuses the stored id and an earlier link
        // still works; the N format gives 32 hex digits with no hyphens.
        booking.ConfirmLinkId ??= Guid.NewGuid().ToString("N");
        // Without a template in the config this default is used. A null name removes its
        // placeholder. A queue booking shows its number, so number 7 gives #7 in place of {Time}.
        var text = (config.ConfirmMessageTemplate ?? "{PatientName}, please confirm your booking with {DoctorName} on {Date} ({Time}): {Link}")
            .Replace("{PatientName}", booking.PatientName ?? booking.Patient?.FullName)
            .Replace("{DoctorName}", booking.Doctor?.Name)
            .Replace("{Date}", booking.Date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture))
            .Replace("{Time}", booking.IsTime ? booking.StartTime : $"#{booking.ReservationNumber}")
            .Replace("{Link}", config.ConfirmLinkBaseUrl + booking.ConfirmLinkId);
        // A false from Message is turned into an exception, so no send time is stamped for a
        // failed send.
        if (!await _messageHelper.Message(HealthyPlusPostTypeEnum.WhatsApp, text, null, mobile, clinicId, clinicUserId, credentials))
        {
            throw new Exception("The message was not sent");
        }
        // The send time is in UTC, and this save also writes a link id made above.
        booking.ReservationMessageSentDate = DateTime.UtcNow;
        await db.SaveChangesAsync();
    }

    public Task<object> SendBookingConfirmMessage(DateTime date, int clinicId, string clinicUserId, bool isScheduled = false)
    {
        return SendManicReport(clinicId, date, new List<ClinicModel.BookingSection.BookingViewModel>(), clinicUserId, isScheduled);
    }

    /// <summary>
    /// For each clinic whose confirmation hour (UTC) has come, sends the next day's confirmations
    /// once; the send log keeps later runs that day from sending again.
    /// </summary>
    public async Task ProcessDueConfirmMessagesAsync(CancellationToken cancellationToken)
    {
        var clinicIds = await db.ClinicConfigs.Where(s => s.ConfigId == ClinicConfigTypeEnum.Booking).Select(s => s.ClinicId).Distinct().ToListAsync(cancellationToken);
        foreach (var clinicId in clinicIds)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }
            var config = await ClinicConfig<BookingConfig>(clinicId, ClinicConfigTypeEnum.Booking);
            // A clinic with no send hour is skipped; with hour 18, runs from 18:00 UTC on send and
            // earlier runs wait.
            if (config.ConfirmMessageSendHour is int hour && DateTime.UtcNow.Hour >= hour)
            {
                await SendBookingConfirmMessage(DateTime.UtcNow.Date.AddDays(1), clinicId, nameof(UserTypeEnum.System), isScheduled: true);
            }
        }
    }

    /// <summary>
    /// The patient confirms a booked booking through the id of its link; an unknown id, or a
    /// booking no longer waiting for confirmation, gives false.
    /// </summary>
    public async Task<bool> Confirm(string id)
    {
        // Without the id != null test, a null id would match bookings that have no link id.
        var booking = await db.Bookings.FirstOrDefaultAsync(s => s.ConfirmLinkId == id && id != null);
        // A booking that is already confirmed gives true again, with no new logs.
        if (booking?.BookingStatusId == (int)BookingStatusEnum.Confirmed)
        {
            return true;
        }
        // An unknown id leaves booking null, and null is unequal to Booked, so it returns false
        // here.
        if (booking?.BookingStatusId != (int)BookingStatusEnum.Booked)
        {
            return false;
        }
        booking.BookingStatusId = (int)BookingStatusEnum.Confirmed;
        await db.BookingStatusLogs.AddAsync(new BookingStatusLog
        {
            Code = await NextCode<BookingStatusLog>(booking.ClinicId),
            BookingId = booking.BookingId,
            BookingStatusId = booking.BookingStatusId,
            ClinicId = booking.ClinicId,
            CreatedDate = DateTime.UtcNow,
            CreatedByType = UserTypeEnum.Patient
        });
        // AddBookingHistoryLog saves by itself, so the status change and status log are written
        // together with the history entry.
        await AddBookingHistoryLog(booking.BookingId, booking.ClinicId, null, UserTypeEnum.Patient, "Confirmed", "تم تأكيد الحجز من المريض", "Booking confirmed by the patient");
        await db.SaveChangesAsync();
        return true;
    }

    private Task<bool> HasConfirmSendLogAsync(int clinicId, DateTime date)
    {
        return db.ManagementReportLogs.AnyAsync(s => s.ClinicId == clinicId && s.ReportType == ManagementReportTypeEnum.BookingConfirmMessages && s.ReportDate == date);
    }

    private async Task SaveConfirmSendLogAsync(int clinicId, DateTime date, int total, int sent, int failed, ManagementReportLogStatusEnum status, string? failureReasons)
    {
        await db.ManagementReportLogs.AddAsync(new ManagementReportLog
        {
            ClinicId = clinicId,
            ReportType = ManagementReportTypeEnum.BookingConfirmMessages,
            ReportDate = date,
            TotalCount = total,
            SentCount = sent,
            FailedCount = failed,
            Status = status,
            FailureReasons = failureReasons,
            CreatedDate = DateTime.UtcNow
        });
        await db.SaveChangesAsync();
    }
}
