/*
 * Adds one history entry per booking event, with the clinic's next code and the UTC time, and
 * saves it at once.
 */
using HealthyPlusCore.Enums;
using HealthyPlusModel.BookingSection;

namespace ClinicService.BookingSection;

public partial class BookingService
{
    /// <summary>
    /// Adds and saves one timeline event of the booking (inside the caller's transaction, if any).
    /// </summary>
    private async Task AddBookingHistoryLog(int? bookingId, int clinicId, string? clinicUserId, UserTypeEnum createdByType, string eventType, string? summaryAr, string? summaryEn)
    {
        // A null bookingId throws before anything is added; a null user id is stored as an empty
        // string.
        await db.BookingHistoryLogs.AddAsync(new BookingHistoryLog
        {
            BookingId = bookingId!.Value,
            ClinicId = clinicId,
            Code = await NextCode<BookingHistoryLog>(clinicId),
            EventType = eventType,
            SummaryAr = summaryAr,
            SummaryEn = summaryEn,
            CreatedId = clinicUserId ?? "",
            CreatedDate = DateTime.UtcNow,
            CreatedByType = createdByType
        });
        // This save also writes every other change the caller has pending in the context.
        await db.SaveChangesAsync();
    }
}
