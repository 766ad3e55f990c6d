/*
 * Declares the booking status lookup, adding nothing to its generic base.
 */
using HealthyPlusCore.Models.BookingSection;
using HealthyPlusModel.BookingSection;

namespace ClinicService.BookingSection;

public interface IBookingStatusService : IBaseSystemLookupService<BookingStatus, BookingStatusViewModel>;
