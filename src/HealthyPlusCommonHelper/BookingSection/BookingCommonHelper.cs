/*
 * Saves new bookings and answers booking lists and reports for one clinic through the inherited
 * database context. Insert fills in the code, audit fields, normalised patient name, operation
 * links and an opening status log, then stores them together. Search and both reports start from
 * Filter and share its rules, while ReservedTime and SearchByIds set their own conditions. Lists
 * are read without tracking and shaped by the Row projection.
 */
using System.Linq.Expressions;
using Chronicle.Services;
using ClinicModel.BookingSection;
using HealthyPlusCore.Enums;
using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Models;
using HealthyPlusCore.Models.BookingSection;
using HealthyPlusModel;
using HealthyPlusModel.BookingSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace HealthyPlusCommonHelper.BookingSection
{
    /// <summary>
    /// Stores bookings and runs the booking searches and reports. Rows are BookingViewModel, whose
    /// OperationList and LinkedOperationRecord the service fills in.
    /// </summary>
    public class BookingCommonHelper : BaseCommonHelper, IBookingCommonHelper
    {
        /// <summary>
        /// Translated into the SQL select, so only these columns are read; DoctorName is null when
        /// the booking has no doctor.
        /// </summary>
        private static readonly Expression<Func<Booking, BookingViewModel>> Row = s => new BookingViewModel
        {
            BookingId = s.BookingId, Code = s.Code, Date = s.Date, DoctorId = s.DoctorId, DoctorName = s.Doctor == null ? null : s.Doctor.Name,
            PatientId = s.PatientId, PatientName = s.PatientName, PatientPhone = s.PatientPhone, ClinicBranchId = s.ClinicBranchId,
            ClinicRoomId = s.ClinicRoomId, BookingStatusId = s.BookingStatusId, IsTime = s.IsTime, StartTime = s.StartTime,
            EndTime = s.EndTime, ReservationNumber = s.ReservationNumber, Notes = s.Notes
        };

        public BookingCommonHelper(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor)
            : base(db, externalLogService, errorLogger, httpContextAccessor)
        {
        }

        /// <summary>
        /// Writes the booking, its operation links and its first status log with a single
        /// SaveChangesAsync, so a failing save stores none of them.
        /// </summary>
        public async Task Insert(Booking booking, List<int> operationList, int clinicId, UserTypeEnum createdByType, string clinicUserId)
        {
            booking.ClinicId = clinicId;
            // The clinic's highest booking code plus one, read before the booking is added; a
            // clinic's first booking gets 1.
            booking.Code = await NextCode<Booking>(clinicId);
            booking.CreatedId = clinicUserId;
            booking.CreatedDate = DateTime.UtcNow;
            booking.CreatedByType = createdByType;
            // The normalised form that Filter's name search compares against.
            booking.SearchPatientName = SearchName(booking.PatientName);
            // Duplicate ids link once: [3, 3, 5] gives rows for 3 and 5; an empty list gives no
            // links.
            booking.BookingOperation = operationList.Distinct().Select(id => new BookingOperation { OperationId = id }).ToList();
            await db.Bookings.AddAsync(booking);
            // The first status is logged too, so that its time counts from the booking's creation.
            await db.BookingStatusLogs.AddAsync(new BookingStatusLog { Booking = booking, BookingStatusId = booking.BookingStatusId, ClinicId = clinicId,
                Code = await NextCode<BookingStatusLog>(clinicId), CreatedId = clinicUserId, CreatedDate = booking.CreatedDate, CreatedByType = createdByType });
            // The log refers to the booking by navigation, so the key the booking gets on this
            // save is written into the log too.
            await db.SaveChangesAsync();
        }

        /// <summary>
        /// The bookings of one day (DateFrom, today when none) in the branch, optionally of one doctor
        /// or room, in the order of their time or queue number; canceled ones are left out.
        /// </summary>
        public object? ReservedTime(BookingSearchModel model, int clinicId, int? clinicBranchId, bool canUpdate)
        {
            // Date part of DateFrom, or of the current UTC time; the range runs up to, not
            // including, the next midnight.
            var day = (model.DateFrom ?? DateTime.UtcNow).Date;
            return db.Bookings.AsNoTracking()
                .Where(s => s.ClinicId == clinicId && s.Date >= day && s.Date < day.AddDays(1)
                            && s.BookingStatusId != (int)BookingStatusEnum.Canceled
                            && (clinicBranchId == null || s.ClinicBranchId == null || s.ClinicBranchId == clinicBranchId)
                            && (model.DoctorId == null || s.DoctorId == model.DoctorId)
                            && (model.ClinicRoomId == null || s.ClinicRoomId == model.ClinicRoomId))
                .OrderBy(s => s.StartTime).ThenBy(s => s.ReservationNumber)
                .Select(Row).ToList();
        }

        public async Task<SearchResponseViewModel> Search(BookingSearchModel model, int clinicId, bool canUpdate, bool all, int? restrictedDoctorId)
        {
            // Newest day first, then start time and queue number; Total counts all matches before
            // paging, and all returns every row instead of one page.
            var query = Filter(model, clinicId, restrictedDoctorId).OrderByDescending(s => s.Date).ThenBy(s => s.StartTime).ThenBy(s => s.ReservationNumber);
            return new SearchResponseViewModel
            {
                Total = await query.CountAsync(),
                Data = await (all ? query : query.Skip(model.Skip).Take(model.Take)).Select(Row).ToListAsync()
            };
        }

        public async Task<SearchResponseViewModel> SearchByIds(List<int> bookingIds, BookingSearchModel model, int clinicId, bool canUpdate, int? restrictedDoctorId)
        {
            // Ids of another clinic, or of another doctor when restrictedDoctorId is set, are
            // dropped, so Total can be below bookingIds.Count; a repeated id gives one row.
            var query = db.Bookings.AsNoTracking().Where(s => s.ClinicId == clinicId && bookingIds.Contains(s.BookingId)
                && (restrictedDoctorId == null || s.DoctorId == restrictedDoctorId))
                .OrderBy(s => s.StartTime).ThenBy(s => s.ReservationNumber);
            return new SearchResponseViewModel
            {
                Total = await query.CountAsync(),
                Data = await query.Skip(model.Skip).Take(model.Take).Select(Row).ToListAsync()
            };
        }

        /// <summary>
        /// Per status: how many times bookings stayed in it and for how long (minutes), measured from
        /// one status log of a booking to its next; the current status of a booking is still open and
        /// not counted.
        /// </summary>
        public async Task<SearchResponseViewModel> StatusDurationReport(BookingSearchModel model, int clinicId, int? restrictedDoctorId)
        {
            var bookingIds = Filter(model, clinicId, restrictedDoctorId).Select(s => s.BookingId);
            var logs = await db.BookingStatusLogs.AsNoTracking().Where(s => s.ClinicId == clinicId && bookingIds.Contains(s.BookingId))
                .Select(s => new { s.BookingId, s.BookingStatusId, s.CreatedDate }).ToListAsync();
            // Each booking's logs in time order are paired with the log after them: logs at 9:00
            // status A, 9:30 B and 10:15 C give A 30 minutes and B 45, while C, with no next log,
            // adds nothing.
            var stays = logs.GroupBy(s => s.BookingId)
                .SelectMany(g => g.OrderBy(s => s.CreatedDate).Zip(g.OrderBy(s => s.CreatedDate).Skip(1),
                    (from, to) => new { from.BookingStatusId, Minutes = (to.CreatedDate - from.CreatedDate).TotalMinutes }));
            var statuses = await db.BookingStatuses.AsNoTracking().ToDictionaryAsync(s => s.BookingStatusId);
            // One row per status with at least one closed stay, by status id; names are null for
            // an id missing from the status table.
            var data = stays.GroupBy(s => s.BookingStatusId).OrderBy(g => g.Key).Select(g => new
            {
                BookingStatusId = g.Key,
                statuses.GetValueOrDefault(g.Key)?.NameAr,
                statuses.GetValueOrDefault(g.Key)?.NameEn,
                Count = g.Count(),
                TotalMinutes = Math.Round(g.Sum(s => s.Minutes), 1),
                AverageMinutes = Math.Round(g.Average(s => s.Minutes), 1)
            }).ToList();
            return new SearchResponseViewModel { Total = data.Count, Data = data };
        }

        /// <summary>
        /// Bookings marked done none of whose operations is linked to a treatment record.
        /// </summary>
        public async Task<SearchResponseViewModel> DoneWithoutOperationReport(BookingSearchModel model, int clinicId, int? restrictedDoctorId)
        {
            // A done booking with no operations at all also qualifies, since Any over no rows is
            // false; the list is not paged and runs oldest first.
            var data = await Filter(model, clinicId, restrictedDoctorId)
                .Where(s => s.BookingStatusId == (int)BookingStatusEnum.Done && !s.BookingOperation.Any(o => o.OperationRecordId != null))
                .OrderBy(s => s.Date).ThenBy(s => s.Code).Select(Row).ToListAsync();
            return new SearchResponseViewModel { Total = data.Count, Data = data };
        }

        /// <summary>
        /// Each condition whose model value is null is skipped, bookings with no branch pass any
        /// branch list, and the normalised name text can also match part of the patient phone.
        /// </summary>
        private IQueryable<Booking> Filter(BookingSearchModel model, int clinicId, int? restrictedDoctorId)
        {
            // Null or blank PatientName becomes an empty string, which turns the name and phone
            // condition off.
            var name = SearchName(model.PatientName);
            return db.Bookings.AsNoTracking().Where(s => s.ClinicId == clinicId
                && (model.DateFrom == null || s.Date >= model.DateFrom) && (model.DateTo == null || s.Date <= model.DateTo)
                && (restrictedDoctorId == null || s.DoctorId == restrictedDoctorId)
                && (model.DoctorId == null || s.DoctorId == model.DoctorId)
                && (model.ClinicRoomId == null || s.ClinicRoomId == model.ClinicRoomId)
                && (model.BookingStatusId == null || s.BookingStatusId == model.BookingStatusId)
                && (model.ClinicBranchIds == null || s.ClinicBranchId == null || model.ClinicBranchIds.Contains(s.ClinicBranchId.Value))
                && (name == "" || (s.SearchPatientName != null && s.SearchPatientName.Contains(name)) || (s.PatientPhone != null && s.PatientPhone.Contains(name))));
        }
    }
}
