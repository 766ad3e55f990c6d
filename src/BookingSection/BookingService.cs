/*
 * Clinic-side booking operations: reading one booking with its operations and status timeline;
 * creating, editing, deleting and re-statusing bookings; and search and report entry points that
 * hand the real querying to shared helpers. Bookings are looked up by id together with clinicId. A
 * clinic user tied to a restricted doctor is kept to that doctor's bookings, either by forcing
 * DoctorId on writes or by returning null when a booking belongs to another doctor. Writes run
 * inside one database transaction. Ordinary failures are logged and turned into null or false,
 * while the ReservationNumberTaken exception is rethrown to the caller. Successful insert, edit
 * and status changes finish by re-reading the booking through the three-argument GetById, so
 * callers get the same view-model shape every time.
 */
using AutoMapper;
using ClinicModel.BookingSection;
using ClinicModel.ManagementReportSection;
using ClinicService.BookingSection.Helper;
using ClinicService.ClinicUserSection;
using ClinicService.ManagementReportSection;
using ClinicService.OperationSection;
using HealthyPlusCommonHelper;
using HealthyPlusCommonHelper.BookingSection;
using HealthyPlusCommonHelper.MedicalStaffSection;
using HealthyPlusCore.Enums;
using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Models;
using HealthyPlusCore.Models.BookingSection;
using HealthyPlusModel.BookingSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ClinicService.BookingSection
{
    public partial class BookingService : BaseBusinessService<Booking, BookingViewModel>, IBookingService
    {
        private IHttpContextAccessor _httpContextAccessor;
        private IOperationService _operationService;
        private IClinicUserService _clinicUserService;
        /// <summary>
        /// Used here only after a commit, to run AutoCorrectPatientId on the saved booking.
        /// </summary>
        private IBookingHelper _bookingHelper;
        /// <summary>
        /// Carries the shared work: inserting a booking with its operations, and the search,
        /// reserved-time and report queries that the methods below delegate to.
        /// </summary>
        private IBookingCommonHelper _bookingCommonHelper;
        private IDoctorWorkingTimeCommonHelper _doctorWorkingTimeCommonHelper;
        private IMessageHelper _messageHelper;
        /// <summary>
        /// Only the report-sending method uses this; it builds and sends the done-without-operation
        /// report.
        /// </summary>
        private IManagementReportService _managementReportService;

        /// Removes the link between booking and its operation record (sets OperationRecordId to null)
        public async Task<bool> RemoveLinkWithOperationRecord(int bookingOperationId, int clinicId, string clinicUserId)
        {
            // Any failure, including a missing or out-of-scope row, is logged and reported as
            // false rather than thrown.
            try
            {
                // Null means the user is not tied to a doctor, so the subquery below then accepts
                // any doctor in the clinic.
                int? restrictedDoctorId = await _clinicUserService.GetRestrictedDoctorIdAsync(clinicUserId);
                // The BookingOperation row qualifies only if its parent booking is in this clinic
                // and, for a restricted user, belongs to that user's doctor. Otherwise it is
                // treated as not found.
                var booking = await db.BookingOperations.FirstOrDefaultAsync(s => s.BookingOperationId == bookingOperationId
                                                                                  && db.Bookings.Any(b => b.BookingId == s.BookingId && b.ClinicId == clinicId
                                                                                                          && (restrictedDoctorId == null || b.DoctorId == restrictedDoctorId)))
                              ?? throw new Exception("Booking Not Found");

                // Only the link is cleared; the BookingOperation row and the operation record both
                // stay.
                booking.OperationRecordId = null;
                await db.SaveChangesAsync();

                return true;
            }
            catch (Exception ex)
            {
                await LogError(ex, bookingOperationId);
                return false;
            }
        }

        public override async Task<BookingViewModel?> GetById(int bookingId, int clinicId, string clinicUserId)
        {
            try
            {
                // The Update permission does not block the read. It only decides below whether the
                // status timeline is attached.
                bool check = await _clinicUserService.CheckPermission(clinicUserId, clinicId, PartTypeEnum.Booking, PermissionTypeEnum.Update);
                Booking? entity = await db.Bookings.FirstOrDefaultAsync(s => s.BookingId == bookingId && s.ClinicId == clinicId);
                // A missing booking and one belonging to another doctor both return null, so the
                // caller cannot tell them apart.
                if (entity == null)
                {
                    return null;
                }
                int? scopedDoctorId = await _clinicUserService.GetRestrictedDoctorIdAsync(clinicUserId);
                if (scopedDoctorId.HasValue && entity.DoctorId != scopedDoctorId.Value)
                {
                    return null;
                }
                BookingViewModel? model = Mapper.Map<BookingViewModel>(entity);

                // Operation is included because LinkedOperationRecord needs each operation's Name.
                List<BookingOperation> bookingOperationList = await db.BookingOperations.Where(s => s.BookingId == entity.BookingId).Include(s => s.Operation).ToListAsync();
                model.OperationList = bookingOperationList.Select(s => s.OperationId).ToList();
                // Only operations that have an operation record appear here. For example,
                // operations 4 and 9 with a record only on 9 give OperationList [4, 9] and a
                // single linked entry for 9.
                model.LinkedOperationRecord = bookingOperationList
                    .Where(s => s.OperationRecordId != null)
                    .Select(s => new
                    {
                        bookingOperationId = s.BookingOperationId,
                        operationId = s.OperationId,
                        operationName = s.Operation.Name,
                        operationRecordId = s.OperationRecordId
                    })
                    .ToList();

                // Users without Update permission get the booking without StatusLog.
                if (check)
                {
                    model.StatusLog = await GetBookingTimelineAsync(entity.BookingId, clinicId);
                }
                return model;
            }
            catch (Exception ex)
            {
                await LogError(ex, bookingId);
                return null;
            }
        }

        public override async Task<BookingViewModel?> Insert(BookingViewModel model, int clinicId, string clinicUserId)
        {
            using IDbContextTransaction transaction = db.Database.BeginTransaction();
            try
            {
                // A booking must carry at least one operation; an empty or missing list is
                // rejected before any database work.
                if (model.OperationList == null || model.OperationList.Count == 0)
                {
                    return null;
                }

                // A restricted user cannot choose a doctor: the submitted DoctorId is replaced by
                // the user's own. Any other user must be allowed access to the doctor they chose.
                int? restrictedDoctorId = await _clinicUserService.GetRestrictedDoctorIdAsync(clinicUserId);
                if (restrictedDoctorId.HasValue)
                {
                    model.DoctorId = restrictedDoctorId.Value;
                }
                else
                {
                    bool doctorAllowed = await _clinicUserService.ValidateDoctorAccessAsync(clinicUserId, clinicId, model.DoctorId);
                    if (!doctorAllowed)
                    {
                        return null;
                    }
                }

                // A Delegated booking has no time/reservation slot - strip any stale
                // time values and force IsTime=true.
                if ((BookingStatusEnum?)model.BookingStatusId == BookingStatusEnum.Delegated)
                {
                    model.StartTime = null;
                    model.EndTime = null;
                    model.IsTime = true;
                    model.ReservationNumber = null;
                }

                // Normalize the time-mode flag before mapping.
                NormalizeBookingMode(model);

                // In reservation-number mode (IsTime false), both a number and a room are
                // required. After normalization, a Delegated booking is in time mode and skips
                // this check.
                if (model.IsTime == false && (!model.ReservationNumber.HasValue || !model.ClinicRoomId.HasValue))
                {
                    return null;
                }

                // This exception is the one failure the catch block rethrows, so callers can tell
                // a clash over the number apart from other failures.
                if (model.IsTime == false && !(await IsReservationNumberAvailable(model.BookingId, model.ClinicRoomId.Value, model.Date, model.ReservationNumber.Value, clinicId)))
                {
                    throw new Exception("ReservationNumberTaken");
                }

                // The branch is synced from the room before the availability check and before
                // mapping, so both see the room's branch.
                await SyncBookingBranchFromRoom(model, clinicId);

                bool isBookingAvailable = await IsBookingAvailable(model, clinicId);
                if (!isBookingAvailable)
                {
                    return null;
                }

                Booking booking = Mapper.Map<Booking>(model);

                // The helper inserts the booking together with one row per operation id.
                // booking.BookingId is read afterwards for the history log and the re-read.
                await _bookingCommonHelper.Insert(booking, model.OperationList, clinicId, UserTypeEnum.Clinic, clinicUserId);

                (string oldInfo, string newInfo) = await GetBookingMetaForEventAsync(model);
                // The "Created" history entry is added in the same transaction as the booking, so
                // both are saved or neither is.
                await AddBookingHistoryLog(booking.BookingId, clinicId, clinicUserId, UserTypeEnum.Clinic, "Created", oldInfo, newInfo);

                await db.SaveChangesAsync();
                await transaction.CommitAsync();

                // Runs after the commit, so its work is not part of the transaction above.
                await _bookingHelper.AutoCorrectPatientId(booking.BookingId, clinicId);

                return await GetById(booking.BookingId, clinicId, clinicUserId);
            }
            catch (Exception ex)
            {
                // Every other exception is swallowed after logging, and the caller just sees null.
                await transaction.RollbackAsync();
                await LogError(ex, model);
                if (ex.Message == "ReservationNumberTaken")
                {
                    throw;
                }
                return null;
            }
        }

        public override async Task<BookingViewModel?> Edit(BookingViewModel model, int clinicId, string clinicUserId)
        {
            // Checked before a transaction is opened: Edit needs an existing BookingId and at
            // least one operation.
            if (model.BookingId == null || model.OperationList == null || model.OperationList.Count == 0)
            {
                return null;
            }

            using IDbContextTransaction transaction = db.Database.BeginTransaction();
            try
            {
                int? restrictedDoctorId = await _clinicUserService.GetRestrictedDoctorIdAsync(clinicUserId);
                if (restrictedDoctorId.HasValue)
                {
                    model.DoctorId = restrictedDoctorId.Value;
                }
                else
                {
                    bool doctorAllowed = await _clinicUserService.ValidateDoctorAccessAsync(clinicUserId, clinicId, model.DoctorId);
                    if (!doctorAllowed)
                    {
                        return null;
                    }
                }

                // The lookup is scoped to the clinic. A restricted user editing another doctor's
                // booking gets null, even though DoctorId was already overwritten with their own
                // above.
                Booking booking = await db.Bookings.FirstOrDefaultAsync(s => s.BookingId == model.BookingId && s.ClinicId == clinicId) ?? throw new Exception("Booking Not Found");
                if (restrictedDoctorId.HasValue && booking.DoctorId != restrictedDoctorId.Value)
                {
                    return null;
                }

                // The operation ids are captured before any change, so the history summary can
                // compare the old and new operation sets.
                List<int> oldOperationIds = await db.BookingOperations.Where(s => s.BookingId == booking.BookingId).Select(s => s.OperationId).ToListAsync();
                // When doctor, room, start, end, patient and date all match the stored values, the
                // availability check is skipped, so the booking is not rejected as clashing with
                // itself. Changes to operations or status alone never trigger it.
                if (model.DoctorId == booking.DoctorId
                    && model.ClinicRoomId == booking.ClinicRoomId
                    && model.StartTime == booking.StartTime
                    && model.EndTime == booking.EndTime
                    && model.PatientId == booking.PatientId
                    && model.Date == booking.Date)
                {
                    // ignore timing validation for same booking values
                }
                else if (!(await IsBookingAvailable(model, clinicId)))
                {
                    throw new Exception("Booking Not Available");
                }

                // Moving a booking to Delegated wipes the time/reservation values and forces
                // IsTime=true before the reservation-number checks below.
                if ((BookingStatusEnum?)model.BookingStatusId == BookingStatusEnum.Delegated)
                {
                    model.StartTime = null;
                    model.EndTime = null;
                    model.IsTime = true;
                    model.ReservationNumber = null;
                }

                // Normalize the time-mode flag. For a timed booking (IsTime=false) with a room, keep
                // the submitted reservation number when the date and room are unchanged, otherwise
                // generate a fresh one for the new date/room - then validate it.
                NormalizeBookingMode(model);

                // Example: a booking kept on the same date in the same room keeps its submitted
                // number. Moving it to room 3 or to another day replaces the number with a freshly
                // generated one for that room and date.
                if (model.IsTime == false && model.ClinicRoomId.HasValue)
                {
                    // Only the date parts are compared, so a time-of-day difference on the same
                    // day counts as the same date.
                    bool sameDateAndRoom = model.Date.Date == booking.Date.Date
                                            && model.ClinicRoomId == booking.ClinicRoomId;
                    if (!sameDateAndRoom)
                    {
                        model.ReservationNumber = await GenerateReservationNumber(model.ClinicRoomId.Value, model.Date, clinicId);
                    }
                }

                if (model.IsTime == false && (!model.ReservationNumber.HasValue || !model.ClinicRoomId.HasValue))
                {
                    return null;
                }

                // model.BookingId is passed so the booking's own current number is not counted as
                // taken.
                if (model.IsTime == false && !(await IsReservationNumberAvailable(model.BookingId, model.ClinicRoomId.Value, model.Date, model.ReservationNumber.Value, clinicId)))
                {
                    throw new Exception("ReservationNumberTaken");
                }

                await SyncBookingBranchFromRoom(model, clinicId);

                // Snapshot meaningful changes before the base edit updates the `booking` entity.
                (string oldInfo, string newInfo)? historySummary = await BuildBookingUpdateChangesAsync(booking, model, oldOperationIds);

                // A status log row is added only when the status actually changes. The change
                // itself is applied by base.Edit.
                if (model.BookingStatusId != booking.BookingStatusId)
                {
                    await db.BookingStatusLogs.AddAsync(new BookingStatusLog
                    {
                        Code = await NextCode<BookingStatusLog>(clinicId),
                        BookingId = booking.BookingId,
                        BookingStatusId = model.BookingStatusId,
                        CreatedDate = DateTime.UtcNow,
                        CreatedId = clinicUserId,
                        ClinicId = clinicId,
                        CreatedByType = UserTypeEnum.Clinic,
                        Booking = booking
                    });
                }

                // The view-model-only list properties and CreatedByType are added to
                // skipedProperty ahead of base.Edit.
                skipedProperty.AddRange(new List<string>
                {
                    "OperationList", "LinkedOperationRecord", "StatusLog", "CreatedByType"
                });
                // Recompute the normalized search name on every edit.
                model.SearchPatientName = BaseCommonHelper.SearchName(model.PatientName);
                model.ModifiedByType = UserTypeEnum.Clinic;
                // A null from the base edit becomes an exception, so the catch rolls the whole
                // edit back.
                if (await base.Edit(model, clinicId, clinicUserId) == null)
                {
                    throw new Exception("Booking Base Edit is Failed");
                }

                // Adds a BookingOperation for each submitted operation id not yet linked, saving
                // each one as it goes. Example: stored {1, 2}, submitted {2, 3} adds 3 here and
                // removes 1 below.
                foreach (int item in model.OperationList)
                {
                    BookingOperation? bookingOperation = await db.BookingOperations.Where(s => s.OperationId == item && s.BookingId == model.BookingId).FirstOrDefaultAsync();
                    if (bookingOperation == null)
                    {
                        await db.BookingOperations.AddAsync(new BookingOperation { BookingId = booking.BookingId, OperationId = item });
                        await db.SaveChangesAsync();
                    }
                }

                // Rows whose operation id is missing from the submitted list are removed; because
                // the rows added above are already saved, they match the list and stay.
                List<BookingOperation> deleteList = await db.BookingOperations.Where(s => s.BookingId == booking.BookingId && !model.OperationList.Contains(s.OperationId)).ToListAsync();
                db.BookingOperations.RemoveRange(deleteList);

                // The "Updated" history entry is written only when BuildBookingUpdateChangesAsync
                // returned a summary.
                if (historySummary is { } summary)
                {
                    await AddBookingHistoryLog(booking.BookingId, clinicId, clinicUserId, UserTypeEnum.Clinic, "Updated", summary.oldInfo, summary.newInfo);
                }

                await db.SaveChangesAsync();
                await transaction.CommitAsync();

                // As in Insert, this runs after the commit and outside the transaction.
                await _bookingHelper.AutoCorrectPatientId(booking.BookingId, clinicId);

                return await GetById(booking.BookingId, clinicId, clinicUserId);
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                await LogError(ex, model);
                if (ex.Message == "ReservationNumberTaken")
                {
                    throw;
                }
                return null;
            }
        }

        public override async Task<bool> Delete(int id, int clinicId, string clinicUserId)
        {
            using IDbContextTransaction transaction = db.Database.BeginTransaction();
            try
            {
                // The two-argument GetById overload yields the Booking entity itself, which is
                // what Remove needs below.
                Booking booking = await GetById(id, clinicId) ?? throw new Exception("Booking Not Found");
                // Delete checks doctor access with ValidateDoctorAccessAsync rather than the
                // restricted-doctor id used by the other writes.
                if (!await _clinicUserService.ValidateDoctorAccessAsync(clinicUserId, clinicId, booking.DoctorId))
                {
                    return false;
                }

                // Child rows (operations, status logs and history logs) are queued for removal
                // before the booking itself, and a single SaveChangesAsync applies them together.
                List<BookingOperation> bookingOperationList = await db.BookingOperations.Where(s => s.BookingId == booking.BookingId).ToListAsync();
                db.BookingOperations.RemoveRange(bookingOperationList);

                List<BookingStatusLog> bookingStatusLogList = await db.BookingStatusLogs.Where(s => s.BookingId == booking.BookingId).ToListAsync();
                db.BookingStatusLogs.RemoveRange(bookingStatusLogList);

                List<BookingHistoryLog> bookingHistoryLogList = await db.BookingHistoryLogs.Where(s => s.BookingId == booking.BookingId).ToListAsync();
                db.BookingHistoryLogs.RemoveRange(bookingHistoryLogList);

                db.Bookings.Remove(booking);

                await db.SaveChangesAsync();
                await transaction.CommitAsync();

                return true;
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                await LogError(ex, id);
                return false;
            }
        }

        public async Task<BookingViewModel?> ChangeBookingStatus(int bookingStatusId, int bookingId, int clinicId, string clinicUserId)
        {
            using IDbContextTransaction transaction = db.Database.BeginTransaction();
            try
            {
                // Loads the entity, not the view model, because its fields are changed directly
                // and saved below.
                Booking booking = await GetById(bookingId, clinicId) ?? throw new Exception("Booking Not Found");
                int? restrictedDoctorId = await _clinicUserService.GetRestrictedDoctorIdAsync(clinicUserId);
                if (restrictedDoctorId.HasValue && booking.DoctorId != restrictedDoctorId.Value)
                {
                    return null;
                }
                BookingStatus status = await db.BookingStatuses.Where(s => s.BookingStatusId == bookingStatusId).AsNoTracking().FirstOrDefaultAsync() ?? throw new Exception("Booking Status Not Found");
                // Status names are matched case-insensitively against four fixed names. Any other
                // status only changes BookingStatusId and adds the log and history entries.
                switch (status.Name.ToLower())
                {
                    case "done":
                        // Done stamps both DoneDate and AdmittedDate with the same UTC moment.
                        booking.DoneDate = DateTime.UtcNow;
                        booking.AdmittedDate = DateTime.UtcNow;
                        break;

                    case "confirmed":
                        booking.ConfirmedId = clinicUserId;
                        break;

                    case "no show":
                        booking.NoShowDate = DateTime.UtcNow;
                        break;

                    case "canceled":
                        booking.WasCanceled = true;
                        break;
                }
                // Called while booking.BookingStatusId still holds the old status, since the new
                // id is assigned only after this.
                await ApplyIntermediateStatusTimeMode(booking, bookingStatusId, bookingId, clinicId);
                // The old id is captured for the history text before it is overwritten.
                int oldStatusId = booking.BookingStatusId;
                booking.BookingStatusId = bookingStatusId;
                BookingStatusLog bookingStatusLog = new()
                {
                    Code = await NextCode<BookingStatusLog>(clinicId),
                    BookingId = bookingId,
                    BookingStatusId = bookingStatusId,
                    CreatedDate = DateTime.UtcNow,
                    CreatedId = clinicUserId,
                    ClinicId = clinicId,
                    CreatedByType = UserTypeEnum.Clinic
                };
                await db.BookingStatusLogs.AddAsync(bookingStatusLog);

                // Both names come back in one query; the fallbacks below print the raw id when a
                // status row is missing, so a missing row never stops the change.
                var statuses = await db.BookingStatuses.Where(s => s.BookingStatusId == oldStatusId || s.BookingStatusId == bookingStatusId)
                    .Select(s => new { s.BookingStatusId, s.NameAr, s.NameEn }).ToListAsync();
                var oldStatus = statuses.FirstOrDefault(s => s.BookingStatusId == oldStatusId);
                var newStatus = statuses.FirstOrDefault(s => s.BookingStatusId == bookingStatusId);

                // The first summary is built from NameAr and the second from NameEn. For example,
                // a change from status 2 to status 5 with no row for 5 ends in "[5]" in both
                // summaries.
                await AddBookingHistoryLog(booking.BookingId, clinicId, clinicUserId, UserTypeEnum.Clinic, "StatusChanged",
                    $"تغيير الحالة من [{oldStatus?.NameAr ?? oldStatusId.ToString()}] إلى [{newStatus?.NameAr ?? bookingStatusId.ToString()}]",
                    $"Status changed from [{oldStatus?.NameEn ?? oldStatusId.ToString()}] to [{newStatus?.NameEn ?? bookingStatusId.ToString()}]");
                await db.SaveChangesAsync();
                await transaction.CommitAsync();

                // The result is re-read through the three-argument GetById. A user without Update
                // permission therefore gets it without StatusLog, and a restricted user's view
                // stays scoped.
                BookingViewModel? newModel = await GetById(bookingId, clinicId, clinicUserId);

                return newModel;
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                await LogError(ex, new
                {
                    bookingStatusId,
                    bookingId,
                    clinicId
                });
                return null;
            }
        }

        public async Task<object?> ReservedTime(BookingSearchModel model, int clinicId, string clinicUserId)
        {
            try
            {
                bool check = await _clinicUserService.CheckPermission(clinicUserId, clinicId, PartTypeEnum.Booking, PermissionTypeEnum.Update);
                // This Prequery overload returns the branch to search in, given the user and
                // clinic.
                int? searchBranchId = await Prequery(null, model, clinicUserId, clinicId);

                // The helper result is only a loosely typed object. If it is not a sequence it is
                // returned unchanged, and no operation data is attached.
                object? dataList = _bookingCommonHelper.ReservedTime(model, clinicId, searchBranchId, check);
                IEnumerable items = dataList as IEnumerable;
                if (items == null)
                {
                    return dataList;
                }

                List<int> bookingIdList = new();
                // The first pass collects booking ids through reflection on either a BookingId or
                // bookingId property. Items whose value is not an int are skipped.
                foreach (object item in items)
                {
                    Type itemType = item.GetType();
                    System.Reflection.PropertyInfo? bookingIdProp = itemType.GetProperty("BookingId") ?? itemType.GetProperty("bookingId");
                    if (bookingIdProp?.GetValue(item) is int bookingId)
                    {
                        bookingIdList.Add(bookingId);
                    }
                }

                // One query loads the operations of all listed bookings, instead of one query per
                // item.
                List<BookingOperation> bookingOperationList = await db.BookingOperations.Where(s => bookingIdList.Contains(s.BookingId)).Include(s => s.Operation).ToListAsync();

                // The second pass writes OperationList and LinkedOperationRecord onto each item,
                // in the same shape GetById produces. Items lacking a booking id property are
                // skipped, and items lacking the target properties are left as they were.
                foreach (object item in items)
                {
                    Type itemType = item.GetType();
                    System.Reflection.PropertyInfo? bookingIdProp = itemType.GetProperty("BookingId") ?? itemType.GetProperty("bookingId");
                    if (bookingIdProp == null)
                    {
                        continue;
                    }

                    var bookingId = (int)bookingIdProp.GetValue(item)!;
                    List<BookingOperation> operations = bookingOperationList.Where(s => s.BookingId == bookingId).ToList();
                    itemType.GetProperty("OperationList")?.SetValue(item, operations.Select(s => s.OperationId).ToList());
                    itemType.GetProperty("LinkedOperationRecord")?.SetValue(item, operations
                        .Where(s => s.OperationRecordId != null)
                        .Select(s => new
                        {
                            bookingOperationId = s.BookingOperationId,
                            operationId = s.OperationId,
                            operationName = s.Operation.Name,
                            operationRecordId = s.OperationRecordId
                        })
                        .ToList<object>());
                }
                return dataList;
            }
            catch (Exception ex)
            {
                await LogError(ex, model);
                return null;
            }
        }

        public async Task<SearchResponseViewModel?> Search(BookingSearchModel model, int clinicId, string clinicUserId)
        {
            try
            {
                bool check = await _clinicUserService.CheckPermission(clinicUserId, clinicId, PartTypeEnum.Booking, PermissionTypeEnum.Update);

                // This Prequery overload returns an adjusted copy of the search model, which both
                // search steps then use.
                model = await Prequery(model, clinicUserId);
                int? restrictedDoctorId = await _clinicUserService.GetRestrictedDoctorIdAsync(clinicUserId);

                // Two-step search:
                //   1) full search
                //   2) fallback - when the full search fails or is empty, ReservedTime
                //                 gathers the booking IDs and SearchByIds fetches those bookings.
                SearchResponseViewModel? result = null;
                try
                {
                    // The fourth argument is passed as false on this first attempt. A thrown error
                    // is logged under its own section and falls through to the fallback instead of
                    // failing the call.
                    result = await _bookingCommonHelper.Search(model, clinicId, check, false, restrictedDoctorId);
                    if (result != null && result.Total > 0)
                    {
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    await base.LogError(ex, new { model, section = "BookingSearch" });
                }

                try
                {
                    // ReservedTime applies its own Prequery and permission check to the
                    // already-prepared model, and its ids feed SearchByIds.
                    List<int> bookingIdList = ExtractReservedBookingIds(await ReservedTime(model, clinicId, clinicUserId));
                    if (bookingIdList.Count > 0)
                    {
                        SearchResponseViewModel? fallback = await _bookingCommonHelper.SearchByIds(bookingIdList, model, clinicId, check, restrictedDoctorId);
                        if (fallback != null && fallback.Total > 0)
                        {
                            return fallback;
                        }
                    }
                }
                catch (Exception ex)
                {
                    await base.LogError(ex, new { model, section = "BookingSearchFallback" });
                }

                // If neither step found rows, the first result is returned even when its Total is
                // 0. When the first search threw, an empty response with Total 0 is returned
                // instead.
                return result ?? new SearchResponseViewModel
                {
                    Total = 0,
                    Data = Array.Empty<object>()
                };
            }
            catch (Exception ex)
            {
                // Only failures outside the two guarded steps, such as the permission check or
                // Prequery, end up here and return null.
                await LogError(ex, model);
                return null;
            }
        }

        /// <summary>
        /// Pulls distinct positive BookingId values out of whatever
        /// ReservedTime returned, via reflection rather than depending on
        /// the anonymous row shape.
        /// </summary>
        private static List<int> ExtractReservedBookingIds(object? reserved)
        {
            // Anything that is not a sequence, null included, yields an empty list.
            if (reserved is not IEnumerable items)
            {
                return new List<int>();
            }

            var ids = new List<int>();
            foreach (object? item in items)
            {
                if (item == null)
                {
                    continue;
                }
                Type t = item.GetType();
                object? value = (t.GetProperty("BookingId") ?? t.GetProperty("bookingId"))?.GetValue(item);
                // Zero and negative ids are dropped. Example: rows with ids 5, 0, 5 and 7 give [5,
                // 7] after Distinct.
                if (value is int bookingId && bookingId > 0)
                {
                    ids.Add(bookingId);
                }
            }
            return ids.Distinct().ToList();
        }

        public async Task<SearchResponseViewModel?> StatusDurationReport(BookingSearchModel model, int clinicId, string clinicUserId)
        {
            try
            {
                // The report uses the same Prequery adjustment as Search, and restricted users are
                // scoped through the doctor id passed to the helper.
                model = await Prequery(model, clinicUserId);
                int? restrictedDoctorId = await _clinicUserService.GetRestrictedDoctorIdAsync(clinicUserId);
                return await _bookingCommonHelper.StatusDurationReport(model, clinicId, restrictedDoctorId);
            }
            catch (Exception ex)
            {
                await LogError(ex, model);
                return null;
            }
        }

        public async Task<SearchResponseViewModel?> DoneWithoutOperationReport(BookingSearchModel model, int clinicId, string clinicUserId)
        {
            try
            {
                // The report spans all branches.
                model.AllBranches = true;
                // AllBranches is set before Prequery so the branch adjustment sees it.
                model = await Prequery(model, clinicUserId);
                // Doctor-restricted clinic users see only their own bookings.
                int? restrictedDoctorId = await _clinicUserService.GetRestrictedDoctorIdAsync(clinicUserId);
                return await _bookingCommonHelper.DoneWithoutOperationReport(model, clinicId, restrictedDoctorId);
            }
            catch (Exception ex)
            {
                await LogError(ex, model);
                return null;
            }
        }

        /// <summary>
        /// Sends the done-without-operation report via WhatsApp and returns
        /// the send summary.
        /// </summary>
        public async Task<ManagementReportSendResultViewModel?> SendDoneWithoutOperationReportWhatsApp(BookingSearchModel model, int clinicId, string clinicUserId)
        {
            try
            {
                // Set as in DoneWithoutOperationReport, so the report sent covers all branches
                // before Prequery runs.
                model.AllBranches = true;
                model = await Prequery(model, clinicUserId);
                return await _managementReportService.SendDoneWithoutOperationReportWhatsApp(model, clinicId, clinicUserId);
            }
            catch (Exception ex)
            {
                await LogError(ex, model);
                // Unlike the other methods, failure returns a result object carrying the exception
                // message instead of null.
                return new ManagementReportSendResultViewModel
                {
                    Errors = new List<string> { ex.Message }
                };
            }
        }
    }
}
