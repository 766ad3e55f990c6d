/*
 * Contract of BookingCommonHelper's booking storage, lists and reports, each scoped to one clinic.
 */
using HealthyPlusCore.Enums;
using HealthyPlusCore.Models;
using HealthyPlusCore.Models.BookingSection;
using HealthyPlusModel.BookingSection;

namespace HealthyPlusCommonHelper.BookingSection
{
    public interface IBookingCommonHelper
    {
        Task Insert(Booking booking, List<int> operationList, int clinicId, UserTypeEnum createdByType, string clinicUserId);
        object? ReservedTime(BookingSearchModel model, int clinicId, int? clinicBranchId, bool canUpdate);
        /// <summary>
        /// all returns every match instead of one page; restrictedDoctorId, when set, limits
        /// results to that doctor's bookings.
        /// </summary>
        Task<SearchResponseViewModel> Search(BookingSearchModel model, int clinicId, bool canUpdate, bool all, int? restrictedDoctorId);
        Task<SearchResponseViewModel> SearchByIds(List<int> bookingIds, BookingSearchModel model, int clinicId, bool canUpdate, int? restrictedDoctorId);
        /// <summary>
        /// Returns one row per status with its closed-stay count, total and average minutes.
        /// </summary>
        Task<SearchResponseViewModel> StatusDurationReport(BookingSearchModel model, int clinicId, int? restrictedDoctorId);
        Task<SearchResponseViewModel> DoneWithoutOperationReport(BookingSearchModel model, int clinicId, int? restrictedDoctorId);
    }
}
