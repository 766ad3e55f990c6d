/*
 * Fills in the missing operation record links on a booking's operations. A record is linked when
 * the clinic, patient, doctor, operation and date all match the booking. The second overload wraps
 * the first, turning any exception into a logged error and a count of zero.
 */
using HealthyPlusCore.Enums.Table;
using HealthyPlusModel.BookingSection;
using HealthyPlusModel.OperationRecordSection;
using Microsoft.EntityFrameworkCore;

namespace ClinicService.BookingSection.Helper;

public partial class BookingHelper
{
    /// <summary>
    /// Returns how many operations were newly linked. A booking without a patient fails the lookup
    /// and throws the same not-found exception as a missing booking.
    /// </summary>
    public async Task<int> AutoSetOperationRecordId(int bookingId, int clinicId)
    {
        var booking = await db.Bookings.Include(s => s.BookingOperation).FirstOrDefaultAsync(s => s.BookingId == bookingId && s.ClinicId == clinicId
        && s.PatientId != null)
        ?? throw new Exception($"Booking with Id {bookingId} Not Found");


        var count = 0;
        foreach (var item in booking.BookingOperation)
        {
            // Operations that already have a record are skipped. Each link is saved as soon as it
            // is found, so links made before a later failure stay stored.
            if (item.OperationRecordId == null)
            {
                // Find matching operation record by multiple props
                var operationRecord = await db.OperationRecords
                    .FirstOrDefaultAsync(s => s.ClinicId == clinicId
                                    && s.PatientId == booking.PatientId
                                    && s.DoctorId == booking.DoctorId
                                    && s.OperationId == item.OperationId
                                    && s.OperationDate == booking.Date);

                // The record's date must equal the booking date exactly. When several records
                // match, whichever one the database returns first is used.
                if (operationRecord != null)
                {
                    item.OperationRecordId = operationRecord.OperationRecordId;
                    item.SetOperationRecordBy = SetOperationRecordByEnum.SameDateAndDoctorAndPatientAndOperation;
                    await db.SaveChangesAsync();
                    count++;
                }
            }
        }
        return count;
    }

    /// <summary>
    /// Callers of this overload never see an exception. A return of 0 can mean either that nothing
    /// matched or that an error was logged.
    /// </summary>
    public async Task<int> AutoSetOperationRecordId(int bookingId, int clinicId, string clinicUserId)
    {
        try
        {
            return await AutoSetOperationRecordId(bookingId, clinicId);
        }
        catch (Exception e)
        {

            await LogError(e, bookingId);
            return 0;
        }
    }

}
public partial interface IBookingHelper
{

    Task<int> AutoSetOperationRecordId(int bookingId, int clinicId);
    Task<int> AutoSetOperationRecordId(int bookingId, int clinicId, string clinicUserId);
}
