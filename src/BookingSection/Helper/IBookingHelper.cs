/*
 * Declares async helpers that correct a booking's patient id and set its operation record id, each
 * scoped to one clinic.
 */
using HealthyPlusModel.BookingSection;

namespace ClinicService.BookingSection.Helper
{
    public interface IBookingHelper
    {
        Task AutoCorrectPatientId(Booking model, int clinicId);
        Task AutoCorrectPatientId(int bookingId, int clinicId);
        Task<int> AutoSetOperationRecordId(int bookingId, int clinicId);
        Task<int> AutoSetOperationRecordId(int bookingId, int clinicId, string clinicUserId);
    }
}
