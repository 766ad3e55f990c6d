using ClinicModel.BookingSection;
using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Helpers;
using HealthyPlusCore.Models.BookingSection;
using HealthyPlusModel.BookingSection;
using Microsoft.EntityFrameworkCore;

namespace ClinicService.BookingSection;

/// <summary>
/// The booking rules the other pieces call: time and queue-number availability, the user's
/// branches for a search, and saving from the doctor change.
/// </summary>
public partial class BookingService
{
    public async Task<int?> GenerateReservationNumber(int clinicRoomId, DateTime date, int clinicId)
    {
        var day = date.ResetTime();
        int? last = await db.Bookings.Where(s => s.ClinicId == clinicId && s.ClinicRoomId == clinicRoomId && s.Date >= day && s.Date < day.AddDays(1))
            .MaxAsync(s => s.ReservationNumber);
        return (last ?? 0) + 1;
    }

    public async Task<bool> IsReservationNumberAvailable(int? bookingId, int clinicRoomId, DateTime date, int reservationNumber, int clinicId)
    {
        var day = date.ResetTime();
        return !await db.Bookings.AnyAsync(s => s.ClinicId == clinicId && s.ClinicRoomId == clinicRoomId && s.Date >= day && s.Date < day.AddDays(1)
            && s.ReservationNumber == reservationNumber && (bookingId == null || s.BookingId != bookingId));
    }

    /// <summary>
    /// A timed booking is available unless another booking of the same doctor that day, not
    /// canceled, overlaps its StartTime-EndTime.
    /// </summary>
    private async Task<bool> IsBookingAvailable(BookingViewModel model, int clinicId)
    {
        if (model.IsTime == false || !TimeSpan.TryParse(model.StartTime, out var start) || !TimeSpan.TryParse(model.EndTime, out var end))
        {
            return true;
        }
        var day = model.Date.ResetTime();
        var others = await db.Bookings.Where(s => s.ClinicId == clinicId && s.DoctorId == model.DoctorId && s.Date >= day && s.Date < day.AddDays(1)
                && s.IsTime && s.BookingStatusId != (int)BookingStatusEnum.Canceled && (model.BookingId == null || s.BookingId != model.BookingId))
            .Select(s => new { s.StartTime, s.EndTime }).ToListAsync();
        return !others.Any(o => TimeSpan.TryParse(o.StartTime, out var oStart) && TimeSpan.TryParse(o.EndTime, out var oEnd) && start < oEnd && oStart < end);
    }

    /// <summary>
    /// A booking with no mode given is timed, as the readers of IsTime take it.
    /// </summary>
    private static void NormalizeBookingMode(BookingViewModel model)
    {
        model.IsTime ??= true;
    }

    private async Task SyncBookingBranchFromRoom(BookingViewModel model, int clinicId)
    {
        var branchId = await db.ClinicRooms.Where(s => s.ClinicRoomId == model.ClinicRoomId && s.ClinicId == clinicId).Select(s => (int?)s.ClinicBranchId).FirstOrDefaultAsync();
        model.ClinicBranchId = branchId ?? model.ClinicBranchId;
    }

    /// <summary>
    /// Delegated is the status with no slot: entering it clears the time and number as Insert and
    /// Edit do; leaving it puts a booking that has a room at the end of that room's queue.
    /// </summary>
    private async Task ApplyIntermediateStatusTimeMode(Booking booking, int bookingStatusId, int bookingId, int clinicId)
    {
        if (bookingStatusId == (int)BookingStatusEnum.Delegated)
        {
            booking.StartTime = null;
            booking.EndTime = null;
            booking.IsTime = true;
            booking.ReservationNumber = null;
        }
        else if (booking.BookingStatusId == (int)BookingStatusEnum.Delegated && booking.ClinicRoomId.HasValue)
        {
            booking.IsTime = false;
            booking.ReservationNumber = await GenerateReservationNumber(booking.ClinicRoomId.Value, booking.Date, clinicId);
        }
    }

    /// <summary>
    /// The branch a day view looks at: the one given, else the model's, else the user's first;
    /// the user must be linked to it.
    /// </summary>
    private async Task<int?> Prequery(int? clinicBranchId, BookingSearchModel model, string clinicUserId, int clinicId)
    {
        int branchId = clinicBranchId ?? model.ClinicBranchId ?? await ResolveDefaultClinicBranchId(clinicUserId);
        await CheckClinicUserClinicBranch(branchId, clinicUserId);
        return branchId;
    }

    /// <summary>
    /// Whole days for the date range, and the user's own branches (or the one asked for, if the
    /// user has it) unless the search spans all branches.
    /// </summary>
    private async Task<BookingSearchModel> Prequery(BookingSearchModel model, string clinicUserId)
    {
        model.DateFrom = DateTimeHelper.ChangeTime(model.DateFrom, 0, 0, 0);
        model.DateTo = DateTimeHelper.ChangeTime(model.DateTo, 23, 59, 59, 999);
        if (!model.AllBranches)
        {
            if (model.ClinicBranchId.HasValue)
            {
                await CheckClinicUserClinicBranch(model.ClinicBranchId.Value, clinicUserId);
            }
            model.ClinicBranchIds = model.ClinicBranchId.HasValue ? new List<int> { model.ClinicBranchId.Value } : await GetClinicUserBranches(clinicUserId);
        }
        return model;
    }

    /// <summary>
    /// Adds the booking or, when it has an id, edits it, as the user who created it.
    /// </summary>
    private async Task<bool> Save(int clinicId, BookingViewModel model)
    {
        var saved = model.BookingId > 0 ? await Edit(model, clinicId, model.CreatedId ?? "") : await Insert(model, clinicId, model.CreatedId ?? "");
        model.BookingId = saved?.BookingId ?? model.BookingId;
        return saved != null;
    }
}
