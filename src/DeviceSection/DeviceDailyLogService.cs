/*
 * Tracks daily counter readings for a clinic's laser devices and compares each day's counter
 * distance with the pulses recorded on DeviceLasers rows for that day. GetLog finds a day's row by
 * clinic, device and date, and GetOrCreateLog creates it on the first opening reading.
 * ApplyClosingFigures works out the actual pulses, registered pulses and variance, and
 * DetermineStatusAfterClosing then picks PendingReview, Incomplete or Resolved. AddAttachment and
 * ResolveVariance move the status on from there, and a Resolved, Approved or Waived log counts as
 * closed and refuses new readings and photos. GetDashboard and GetPendingIssuesCount build alert
 * flags per device for a date, while Search and GetDayDetail read stored logs. Most public methods
 * catch exceptions, pass them to LogError and return null, so a validation exception thrown inside
 * them reaches the caller as a null result.
 */
using AutoMapper;
using Chronicle.Services;
using ClinicModel.DeviceSection;
using HealthyPlusCommonHelper;
using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Helpers;
using HealthyPlusCore.Models;
using ClinicService.ClinicUserSection;
using HealthyPlusModel;
using HealthyPlusModel.DeviceSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace ClinicService.DeviceSection
{
    /// <summary>
    /// The db context and LogError used throughout come from the generic base class, which this
    /// class builds with the shared services in its constructor.
    /// </summary>
    public class DeviceDailyLogService : BaseBusinessService<DeviceDailyLog, DeviceDailyLogViewModel>, IDeviceDailyLogService
    {
        /// <summary>
        /// Used only by ResolveVariance, to check the resolve permission before any change is made.
        /// </summary>
        private readonly IClinicUserService _clinicUserService;

        public DeviceDailyLogService(HealthyPlusContext db,
          IExternalApiLoggingService externalLogService,
          IMapper mapper,
          IErrorLoggingService errorLogger,
          IHttpContextAccessor httpContextAccessor,
          IClinicUserService clinicUserService) :
              base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
            _clinicUserService = clinicUserService;
        }

        /// <summary>
        /// Every call throws, so this service has no unfiltered listing. Callers use GetDashboard
        /// or Search, which take a clinic, a date and filters.
        /// </summary>
        public override Task<List<DeviceDailyLogViewModel>> GetAll(int clinicId, string clinicUserId)
        {
            throw new Exception("you're not allowed to call this function");
        }

        /// <summary>
        /// Returns the number of laser devices with at least one alert flag for today's UTC date,
        /// plus the number of this clinic's PendingReview logs on any date.
        /// </summary>
        public async Task<int> GetPendingIssuesCount(int clinicId)
        {
            DateTime today = DateTime.UtcNow.Date;

            // Only laser-type devices take part; devices of other types never get daily logs in
            // this service.
            List<int> deviceIds = await db.Devices
                .Where(d => d.ClinicId == clinicId && d.DeviceTypeId == (int)DeviceTypeEnum.Laser)
                .Select(d => d.DeviceId)
                .ToListAsync();

            int count = 0;

            // Each device runs GetLog, GetRegisteredPulses and a previous-day GetLog in sequence,
            // so the number of queries grows with the number of devices.
            foreach (int deviceId in deviceIds)
            {
                DateTime logDate = today;
                DeviceDailyLog? log = await GetLog(deviceId, logDate, clinicId);
                int registered = await GetRegisteredPulses(deviceId, clinicId, logDate);
                List<string> flags = await BuildAlertFlagsAsync(log, registered, deviceId, clinicId, logDate);
                // A device adds one to the count however many flags it raised.
                if (flags.Count > 0) count++;
            }

            // Count device logs with confirmed variance where admin approval is needed.
            int variancePending = await db.DeviceDailyLogs.CountAsync(s =>
                s.ClinicId == clinicId &&
                s.StatusId == DeviceDailyLogStatusEnum.PendingReview);

            return count + variancePending;
        }

        /// <summary>
        /// Builds one row per laser device of the clinic for a single date, joining the stored log
        /// (if any) with live pulse totals, case counts, photo presence and alert flags.
        /// </summary>
        public async Task<object> GetDashboard(DeviceDailyLogDashboardModel model, int clinicId, string clinicUserId)
        {
            try
            {
                // A missing LogDate falls back to the current UTC date. The time is stripped so
                // that GetLog's equality match on LogDate finds the row.
                DateTime date = (model.LogDate ?? DateTime.UtcNow).Date;

                // Devices are only read here, so AsNoTracking is used, and ordering by name fixes
                // the row order in the response.
                List<Device> devices = await db.Devices
                    .AsNoTracking()
                    .Where(d => d.ClinicId == clinicId && d.DeviceTypeId == (int)DeviceTypeEnum.Laser)
                    .OrderBy(d => d.Name)
                    .ToListAsync();

                List<object> items = new();
                int pendingCount = 0;

                foreach (Device device in devices)
                {
                    DeviceDailyLog? log = await GetLog(device.DeviceId, date, clinicId);
                    int registered = await GetRegisteredPulses(device.DeviceId, clinicId, date);
                    int caseCount = await GetCaseCount(device.DeviceId, clinicId, date);
                    // The suggested opening is the previous day's closing reading, or null when
                    // that day has no log or no closing.
                    long? suggestedOpening = await GetSuggestedOpeningReading(device.DeviceId, clinicId, date);

                    // Without a log row there is no id for a photo to hang on, so both photo flags
                    // are false.
                    bool hasOpeningPhoto = log is not null ? await HasAttachment(log.DeviceDailyLogId, DeviceDailyLogReadingTypeEnum.Opening) : false;
                    bool hasClosingPhoto = log is not null ? await HasAttachment(log.DeviceDailyLogId, DeviceDailyLogReadingTypeEnum.Closing) : false;
                    List<string> alertFlags = await BuildAlertFlagsAsync(log, registered, device.DeviceId, clinicId, date);

                    // A device with no log row for the date is reported as NotEntered.
                    DeviceDailyLogStatusEnum statusId = log?.StatusId ?? DeviceDailyLogStatusEnum.NotEntered;
                    // pendingCount goes up at most once per device, whether the device has flags,
                    // a PendingReview status, or both.
                    if (alertFlags.Count > 0 || statusId == DeviceDailyLogStatusEnum.PendingReview)
                    {
                        pendingCount++;
                    }

                    // Anonymous object with camelCase member names; the serialized property names
                    // follow these names.
                    items.Add(new
                    {
                        deviceId = device.DeviceId,
                        name = device.Name,
                        deviceDailyLogId = log?.DeviceDailyLogId,
                        openingReading = log?.OpeningReading,
                        closingReading = log?.ClosingReading,
                        hasOpeningPhoto,
                        hasClosingPhoto,
                        registeredPulses = registered,
                        caseCount,
                        actualPulses = log?.ActualPulses,
                        variance = log?.Variance,
                        varianceTypeId = log?.VarianceTypeId,
                        statusId = (int)statusId,
                        alertFlags,
                        suggestedOpeningReading = suggestedOpening,
                        openingIsLate = log?.OpeningIsLate,
                        openingIsInferred = log?.OpeningIsInferred,
                        openingNotes = log?.OpeningNotes,
                        closingNotes = log?.ClosingNotes,
                        resolutionReasonId = log?.ResolutionReasonId,
                        resolutionNotes = log?.ResolutionNotes,
                        resolvedAt = log?.ResolvedAt
                    });
                }

                return new
                {
                    LogDate = date,
                    PendingCount = pendingCount,
                    Devices = items
                };
            }
            catch (Exception ex)
            {
                // Any failure logs the request model and returns null rather than a partial
                // dashboard.
                await LogError(ex, model);
                return null;
            }
        }

        /// <summary>
        /// Returns a page of stored logs with the total count of matches, filtered by clinic and by
        /// optional device, status and date range.
        /// </summary>
        public async Task<object> Search(DeviceDailyLogSearchModel model, int clinicId, string clinicUserId)
        {
            try
            {
                // DateFrom is moved to 00:00:00 and DateTo to 23:59:59, so a date-only range
                // covers whole days at both ends. The passed-in model itself is changed.
                if (model.DateFrom.HasValue)
                    model.DateFrom = DateTimeHelper.ChangeTime(model.DateFrom.Value, 0, 0, 0, 0);
                if (model.DateTo.HasValue)
                    model.DateTo = DateTimeHelper.ChangeTime(model.DateTo.Value, 23, 59, 59, 0);

                // Each optional filter that is null drops out of the predicate, so a model with
                // all filters null returns every log of the clinic.
                IQueryable<DeviceDailyLog> query = db.DeviceDailyLogs
                    .Include(s => s.Device)
                    .Where(s =>
                        s.ClinicId == clinicId &&
                        (
                            model.DeviceId == null || s.DeviceId == model.DeviceId
                        ) &&
                        (
                            model.StatusId == null || (int)s.StatusId == model.StatusId
                        ) &&
                        (
                            model.DateFrom == null || s.LogDate >= model.DateFrom
                        ) &&
                        (
                            model.DateTo == null || s.LogDate <= model.DateTo
                        ))
                    .AsNoTracking();

                SearchResponseViewModel response = new();
                // Total is counted before Skip and Take are applied, so it is the number of all
                // matches rather than the size of the page.
                response.Total = await query.CountAsync();

                // Newest dates come first and device name breaks ties within a date. Skip and Take
                // come straight from the model.
                object data = await query
                    .OrderByDescending(s => s.LogDate)
                    .ThenBy(s => s.Device.Name)
                    .Skip(model.Skip)
                    .Take(model.Take)
                    .Select(s => new
                    {
                        DeviceDailyLogId = s.DeviceDailyLogId,
                        DeviceId = s.DeviceId,
                        DeviceName = s.Device.Name,
                        LogDate = s.LogDate,
                        OpeningReading = s.OpeningReading,
                        ClosingReading = s.ClosingReading,
                        ActualPulses = s.ActualPulses,
                        RegisteredPulses = s.RegisteredPulses,
                        Variance = s.Variance,
                        VarianceTypeId = s.VarianceTypeId,
                        StatusId = (int)s.StatusId,
                        OpeningIsLate = s.OpeningIsLate,
                        OpeningIsInferred = s.OpeningIsInferred,
                        ResolutionReasonId = s.ResolutionReasonId,
                        ResolutionNotes = s.ResolutionNotes,
                        ResolvedAt = s.ResolvedAt,
                        AcceptedWithoutPhoto = s.AcceptedWithoutPhoto,
                    })
                    .ToListAsync();

                response.Data = data;
                return response;
            }
            catch (Exception ex)
            {
                await LogError(ex, model);
                return null;
            }
        }

        /// <summary>
        /// Returns one log with its device, attachment metadata and that day's laser usage rows, or
        /// null when the id is not found for this clinic or the lookup fails.
        /// </summary>
        public async Task<object> GetDayDetail(int deviceDailyLogId, int clinicId, string clinicUserId)
        {
            try
            {
                // The clinic filter means a log id belonging to another clinic gives null, the
                // same result as an unknown id.
                DeviceDailyLog? log = await db.DeviceDailyLogs
                    .AsNoTracking()
                    .Include(s => s.Device)
                    .Include(s => s.Attachments)
                    .FirstOrDefaultAsync(s => s.DeviceDailyLogId == deviceDailyLogId && s.ClinicId == clinicId);

                if (log is null)
                {
                    return null;
                }

                // These are the same day bounds GetRegisteredPulses uses, so the rows listed are
                // the ones summed into registered pulses, except that rows with zero pulses are
                // left out here.
                DateTime? dayStart = DateTimeHelper.ChangeTime(log.LogDate, 0, 0, 0, 0);
                DateTime? dayEnd = DateTimeHelper.ChangeTime(log.LogDate, 23, 59, 59, 0);

                // PatientName joins four name parts with spaces. Rows without an OperationRecord
                // get null for both names.
                var lasers = await db.DeviceLasers
                    .Include(s => s.OperationRecord)
                    .ThenInclude(s => s.Patient)
                    .Include(s => s.OperationRecord)
                    .ThenInclude(s => s.Operation)
                    .Where(s =>
                        s.ClinicId == clinicId &&
                        s.DeviceId == log.DeviceId &&
                        s.CreatedDate >= dayStart &&
                        s.CreatedDate <= dayEnd &&
                        s.PlusesOut > 0
                    )
                    .OrderByDescending(s => s.CreatedDate)
                    .AsNoTracking()
                    .Select(s => new
                    {
                        DeviceLaserId = s.DeviceLaserId,
                        PlusesOut = s.PlusesOut,
                        Notes = s.Notes,
                        CreatedDate = s.CreatedDate,
                        OperationName = s.OperationRecord != null ? s.OperationRecord.Operation.Name : null,
                        PatientName = s.OperationRecord != null
                            ? s.OperationRecord.Patient.FirstName + " " + s.OperationRecord.Patient.SecondName + " " + s.OperationRecord.Patient.ThirdName + " " + s.OperationRecord.Patient.FourthName
                            : null,
                    })
                    .ToListAsync();

                // Attachments expose only id, reading type, name and size; the storage path and
                // backup path stay out of the response.
                return new
                {
                    log.DeviceDailyLogId,
                    log.DeviceId,
                    deviceName = log.Device.Name,
                    log.LogDate,
                    log.OpeningReading,
                    log.ClosingReading,
                    log.ActualPulses,
                    log.RegisteredPulses,
                    log.Variance,
                    log.VarianceTypeId,
                    statusId = (int)log.StatusId,
                    log.OpeningIsLate,
                    log.OpeningIsInferred,
                    log.OpeningNotes,
                    log.ClosingNotes,
                    log.ResolutionReasonId,
                    log.ResolutionNotes,
                    log.ResolvedAt,
                    acceptedWithoutPhoto = log.AcceptedWithoutPhoto,
                    attachments = log.Attachments.Select(a => new
                    {
                        attachmentId = a.DeviceDailyLogAttachmentId,
                        readingTypeId = (int)a.ReadingTypeId,
                        name = a.Name,
                        fileSize = a.FileSize,
                    }),
                    lasers
                };
            }
            catch (Exception ex)
            {
                // Logs the id that was asked for and returns null, so the caller cannot tell a
                // failure from a missing log.
                await LogError(ex, deviceDailyLogId);
                return null;
            }
        }

        /// <summary>
        /// Builds string codes for one device and date, each code naming an outstanding problem. An
        /// empty list means nothing is outstanding. The log may be null when the day has no row
        /// yet.
        /// </summary>
        private async Task<List<string>> BuildAlertFlagsAsync(
            DeviceDailyLog? log,
            int registered,
            int deviceId,
            int clinicId,
            DateTime logDate)
        {
            List<string> flags = [];

            // MissingOpening needs pulses already recorded on DeviceLasers for the day while no
            // opening reading exists.
            if (log is null || log.OpeningReading is null)
            {
                if (registered > 0) flags.Add("MissingOpening");
            }

            if (log is null || log.OpeningReading is null)
            {
                // The time check uses the UTC hour, so the 10 o'clock limit is 10:00 UTC: at 09:59
                // UTC the flag is absent, and from 10:00 it is added.
                if (logDate.Date == DateTime.UtcNow.Date && DateTime.UtcNow.Hour >= 10)
                    flags.Add("MissingOpeningMorning");
            }

            if (log is null || log.ClosingReading is null)
            {
                // MissingClosing applies only to dates before today (UTC); today's missing closing
                // is covered by the evening check below.
                if (logDate.Date < DateTime.UtcNow.Date) flags.Add("MissingClosing");
            }

            if (log is null || log.ClosingReading is null)
            {
                // Same pattern as the morning check, with 20:00 UTC as the limit for today's
                // closing.
                if (logDate.Date == DateTime.UtcNow.Date && DateTime.UtcNow.Hour >= 20)
                    flags.Add("MissingClosingEvening");
            }

            // On a past day with an opening but no closing, both MissingClosing and DayNotClosed
            // are added, giving two flags for the one gap.
            if (log is not null && log.OpeningReading is not null && log.ClosingReading is null)
            {
                if (logDate.Date < DateTime.UtcNow.Date) flags.Add("DayNotClosed");
            }

            // Looks at the day before logDate: a previous log with a closing reading whose status
            // is outside Resolved, Approved and Waived raises YesterdayNotClosed.
            DateTime previousDate = logDate.Date.AddDays(-1);
            DeviceDailyLog? previousLog = await GetLog(deviceId, previousDate, clinicId);
            if (previousLog is not null && previousLog.ClosingReading is not null && !IsClosedLog(previousLog))
                flags.Add("YesterdayNotClosed");

            // Statuses are read straight from the log; a null log matches neither check.
            if (log?.StatusId == DeviceDailyLogStatusEnum.PendingReview)
                flags.Add("PendingReview");

            if (log?.StatusId == DeviceDailyLogStatusEnum.Incomplete)
                flags.Add("IncompleteDocumentation");

            return flags;
        }

        /// <summary>
        /// Returns the day's existing log, or creates one when the device is a laser of this
        /// clinic. Returns null for any other device.
        /// </summary>
        public async Task<DeviceDailyLog?> GetOrCreateLog(int deviceId, DateTime logDate, int clinicId, string clinicUserId)
        {
            DeviceDailyLog? log = await GetLog(deviceId, logDate.Date, clinicId);
            if (log is not null)
            {
                return log;
            }

            // Checks the device before creating, so a log is never made for a device from another
            // clinic or of another type.
            bool exists = await db.Devices.FirstOrDefaultAsync(d => d.ClinicId == clinicId && d.DeviceId == deviceId && d.DeviceTypeId == (int)DeviceTypeEnum.Laser) is not null;
            if (!exists)
            {
                return null;
            }

            // A new log starts with no readings, status NotEntered and variance type Match. Its
            // Code comes from NextCode for this clinic.
            log = new DeviceDailyLog
            {
                DeviceId = deviceId,
                LogDate = logDate.Date,
                ClinicId = clinicId,
                CreatedId = clinicUserId,
                CreatedDate = DateTime.UtcNow,
                Code = await NextCode(clinicId),
                StatusId = DeviceDailyLogStatusEnum.NotEntered,
                VarianceTypeId = DeviceDailyLogVarianceTypeEnum.Match,
            };

            // The new row is saved at once, so it stays even if the caller's later steps fail.
            db.DeviceDailyLogs.Add(log);
            await db.SaveChangesAsync();
            return log;
        }

        /// <summary>
        /// Sets or replaces a day's opening reading and its late, inferred and notes fields,
        /// creating the day's log when needed.
        /// </summary>
        public async Task<DeviceDailyLog?> InsertOpeningReading(
            int deviceId,
            DateTime logDate,
            long reading,
            bool isLate,
            bool isInferred,
            string notes,
            int clinicId,
            string clinicUserId)
        {
            try
            {
                // A missing log counts as not closed. The check runs before GetOrCreateLog, so a
                // closed day is refused without any change.
                DeviceDailyLog? existingLog = await GetLog(deviceId, logDate.Date, clinicId);
                if (IsClosedLog(existingLog))
                {
                    // Caught below, logged with the device, date and reading, and turned into a
                    // null result.
                    throw new Exception("Day is already closed");
                }

                // Returns null when the device is not a laser of this clinic; in that case nothing
                // has been created.
                DeviceDailyLog? log = await GetOrCreateLog(deviceId, logDate.Date, clinicId, clinicUserId);
                if (log is null)
                {
                    return null;
                }

                // Any earlier opening reading and its flags are overwritten.
                log.OpeningReading = reading;
                log.OpeningEnteredAt = DateTime.UtcNow;
                log.OpeningIsLate = isLate;
                log.OpeningIsInferred = isInferred;
                log.OpeningNotes = notes;

                log.ModifiedId = clinicUserId;
                log.ModifiedDate = DateTime.UtcNow;
                // Re-entering an opening reading resets the status to NotEntered when the day has no
                // closing yet. A day already closed out has its pulses, variance and status worked
                // out again against the new opening.
                if (log.ClosingReading is not null)
                {
                    await ApplyClosingFigures(log, clinicId);
                }
                else
                {
                    log.StatusId = DeviceDailyLogStatusEnum.NotEntered;
                }

                // One save commits both the reading fields and any figures worked out again by
                // ApplyClosingFigures.
                await db.SaveChangesAsync();
                return log;
            }
            catch (Exception ex)
            {
                await LogError(ex, new { deviceId, logDate, reading });
                return null;
            }
        }

        /// <summary>
        /// Records a day's closing reading by log id and works out the day's figures and status.
        /// </summary>
        public async Task<DeviceDailyLog?> InsertClosingReading(
            int deviceDailyLogId,
            long reading,
            string notes,
            int clinicId,
            string clinicUserId)
        {
            try
            {
                DeviceDailyLog? log = await db.DeviceDailyLogs
                    .FirstOrDefaultAsync(s => s.DeviceDailyLogId == deviceDailyLogId && s.ClinicId == clinicId);

                if (log is null)
                {
                    return null;
                }

                // Checks run in order: an opening must exist, the day must not be closed, and the
                // reading must not be below the opening. For example, with an opening of 5000 a
                // closing of 4990 is refused, while 5000 is allowed and gives zero actual pulses.
                if (log.OpeningReading is null)
                {
                    throw new Exception("Opening reading is required");
                }

                if (IsClosedLog(log))
                {
                    throw new Exception("Day is already closed");
                }

                if (reading < log.OpeningReading)
                {
                    throw new Exception("Closing reading must be greater than or equal to opening reading");
                }

                log.ClosingReading = reading;
                log.ClosingEnteredAt = DateTime.UtcNow;
                log.ClosingNotes = notes;
                log.ModifiedId = clinicUserId;
                log.ModifiedDate = DateTime.UtcNow;

                // Figures are set on the tracked entity before the single save, so the closing and
                // its results are stored together.
                await ApplyClosingFigures(log, clinicId);
                await db.SaveChangesAsync();
                return log;
            }
            catch (Exception ex)
            {
                await LogError(ex, new { deviceDailyLogId, reading });
                return null;
            }
        }

        /// <summary>
        /// Records the metadata of a stored photo against a log for its opening or closing reading.
        /// The file is already stored at the given path by the caller.
        /// </summary>
        public async Task<DeviceDailyLogAttachment?> AddAttachment(
            int deviceDailyLogId,
            DeviceDailyLogReadingTypeEnum readingType,
            string path,
            string backupPath,
            HealthyPlusCore.Enums.FileStorageProviderEnum provider,
            string name,
            long fileSize,
            int clinicId,
            string clinicUserId)
        {
            try
            {
                DeviceDailyLog? log = await db.DeviceDailyLogs
                    .FirstOrDefaultAsync(s => s.DeviceDailyLogId == deviceDailyLogId && s.ClinicId == clinicId);

                if (log is null)
                {
                    return null;
                }

                // Closed days accept no more photos, matching the refusal of new readings.
                if (IsClosedLog(log))
                {
                    throw new Exception("Day is already closed");
                }

                // Code is one past the clinic's highest attachment code (see NextAttachmentCode).
                DeviceDailyLogAttachment attachment = new()
                {
                    DeviceDailyLogId = deviceDailyLogId,
                    ReadingTypeId = readingType,
                    Path = path,
                    BackupPath = backupPath,
                    FileStorageProviderId = provider,
                    Name = name,
                    FileSize = fileSize,
                    ClinicId = clinicId,
                    CreatedId = clinicUserId,
                    CreatedDate = DateTime.UtcNow,
                    Code = await NextAttachmentCode(clinicId),
                };

                // The new row is only added to the context, so the HasAttachment query below does
                // not see it. That is why the check looks at the other reading type.
                db.DeviceDailyLogAttachments.Add(attachment);

                // A photo added to an Incomplete day settles it: zero variance resolves it once
                // both photos are present and the opening is not flagged, and any other variance,
                // null included, sends it to review.
                if (log.StatusId == DeviceDailyLogStatusEnum.Incomplete && log.Variance == 0)
                {
                    DeviceDailyLogReadingTypeEnum otherType = readingType == DeviceDailyLogReadingTypeEnum.Opening
                        ? DeviceDailyLogReadingTypeEnum.Closing
                        : DeviceDailyLogReadingTypeEnum.Opening;
                    // For example, an Incomplete day with variance 0 and no flagged opening
                    // becomes Resolved when the closing photo arrives after the opening photo. If
                    // the opening was late or inferred, it stays Incomplete.
                    if (!log.OpeningIsLate && !log.OpeningIsInferred && await HasAttachment(deviceDailyLogId, otherType))
                    {
                        log.StatusId = DeviceDailyLogStatusEnum.Resolved;
                    }
                }
                else if (log.StatusId == DeviceDailyLogStatusEnum.Incomplete && log.Variance != 0)
                {
                    log.StatusId = DeviceDailyLogStatusEnum.PendingReview;
                }

                // The attachment row and the status change are committed by the same save.
                log.ModifiedId = clinicUserId;
                log.ModifiedDate = DateTime.UtcNow;

                await db.SaveChangesAsync();
                return attachment;
            }
            catch (Exception ex)
            {
                await LogError(ex, new { deviceDailyLogId, readingType });
                return null;
            }
        }

        /// <summary>
        /// Returns attachment metadata by id, or null when the id is unknown or belongs to another
        /// clinic. Closed days do not block reading it.
        /// </summary>
        public async Task<DeviceDailyLogAttachment?> GetAttachmentById(int id, int clinicId, string clinicUserId)
        {
            return await db.DeviceDailyLogAttachments
                .AsNoTracking()
                .FirstOrDefaultAsync(s => s.DeviceDailyLogAttachmentId == id && s.ClinicId == clinicId);
        }

        /// <summary>
        /// Records who resolved a closed-out day, the reason and notes, then sets its final status.
        /// The resolving user needs the ResolveDeviceDailyLog permission.
        /// </summary>
        public async Task<DeviceDailyLog?> ResolveVariance(ResolveVarianceModel model, int clinicId, string clinicUserId)
        {
            try
            {
                // The permission check comes first, so a user without the permission changes
                // nothing and gets null after the error is logged.
                bool hasPermission = await _clinicUserService.CheckPermission(clinicUserId, clinicId, PartTypeEnum.DeviceDailyLog, PermissionTypeEnum.ResolveDeviceDailyLog);
                if (!hasPermission) throw new Exception("Not allowed to resolve variance");

                DeviceDailyLog? log = await db.DeviceDailyLogs
                    .FirstOrDefaultAsync(s => s.DeviceDailyLogId == model.DeviceDailyLogId && s.ClinicId == clinicId);

                if (log is null)
                {
                    return null;
                }

                // Resolving needs a closing reading; a day with only an opening is refused.
                if (log.ClosingReading is null)
                {
                    throw new Exception("Closing reading is required");
                }

                // Notes are required only when the reason is Other; for other reasons blank notes
                // are stored as given.
                if (model.ResolutionReasonId == (int)DeviceDailyLogResolutionReasonEnum.Other && string.IsNullOrWhiteSpace(model.ResolutionNotes))
                {
                    throw new Exception("Resolution notes are required");
                }

                bool hasOpeningPhoto = await HasAttachment(log.DeviceDailyLogId, DeviceDailyLogReadingTypeEnum.Opening);
                bool hasClosingPhoto = await HasAttachment(log.DeviceDailyLogId, DeviceDailyLogReadingTypeEnum.Closing);
                bool missingPhoto = !hasOpeningPhoto || !hasClosingPhoto;

                log.ResolutionReasonId = (DeviceDailyLogResolutionReasonEnum)model.ResolutionReasonId;
                log.ResolutionNotes = model.ResolutionNotes;
                log.ResolvedById = clinicUserId;
                log.ResolvedAt = DateTime.UtcNow;
                // AcceptedWithoutPhoto is stored as sent, even when both photos are present.
                log.AcceptedWithoutPhoto = model.AcceptWithoutPhoto;
                log.ModifiedId = clinicUserId;
                log.ModifiedDate = DateTime.UtcNow;

                // Zero variance with both photos gives Resolved; otherwise a missing photo or the
                // accept flag gives Waived; otherwise Approved. For example, variance 12 with both
                // photos and the flag false gives Approved, while the same day without a closing
                // photo gives Waived. Late or inferred openings do not affect this choice.
                if (log.Variance == 0 && !missingPhoto)
                {
                    log.StatusId = DeviceDailyLogStatusEnum.Resolved;
                }
                else if (model.AcceptWithoutPhoto || missingPhoto)
                {
                    log.StatusId = DeviceDailyLogStatusEnum.Waived;
                }
                else
                {
                    log.StatusId = DeviceDailyLogStatusEnum.Approved;
                }

                await db.SaveChangesAsync();
                return log;
            }
            catch (Exception ex)
            {
                await LogError(ex, model);
                return null;
            }
        }

        /// <summary>
        /// Takes the highest attachment Code in the clinic and adds one; the nullable cast makes an
        /// empty set give null, so the first code is 1.
        /// </summary>
        private async Task<int> NextAttachmentCode(int clinicId)
        {
            int? max = await db.DeviceDailyLogAttachments
                .Where(x => x.ClinicId == clinicId)
                .MaxAsync(x => (int?)x.Code);

            return (max ?? 0) + 1;
        }

        /// <summary>
        /// The time part of logDate is dropped before the equality match, so callers may pass any
        /// time of day.
        /// </summary>
        private async Task<DeviceDailyLog?> GetLog(int deviceId, DateTime logDate, int clinicId)
        {
            return await db.DeviceDailyLogs
                .FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.DeviceId == deviceId && s.LogDate == logDate.Date);
        }

        /// <summary>
        /// Resolved, Approved and Waived are the closed states; null and every other status count
        /// as open.
        /// </summary>
        private static bool IsClosedLog(DeviceDailyLog? log)
        {
            return log is not null && log.StatusId is
                DeviceDailyLogStatusEnum.Resolved or
                DeviceDailyLogStatusEnum.Approved or
                DeviceDailyLogStatusEnum.Waived;
        }

        /// <summary>
        /// Sums PlusesOut over the device's DeviceLasers rows created between 00:00:00 and 23:59:59
        /// of logDate. With no rows the sum is 0.
        /// </summary>
        private async Task<int> GetRegisteredPulses(int deviceId, int clinicId, DateTime logDate)
        {
            DateTime? dayStart = DateTimeHelper.ChangeTime(logDate, 0, 0, 0, 0);
            DateTime? dayEnd = DateTimeHelper.ChangeTime(logDate, 23, 59, 59, 0);

            return await db.DeviceLasers
                .Where(s => s.ClinicId == clinicId && s.DeviceId == deviceId && s.CreatedDate >= dayStart && s.CreatedDate <= dayEnd)
                .SumAsync(s => s.PlusesOut);
        }

        /// <summary>
        /// Counts usage rows with pulses greater than zero in the same window, so zero-pulse rows
        /// are excluded from the case count but add nothing to the sum either.
        /// </summary>
        private async Task<int> GetCaseCount(int deviceId, int clinicId, DateTime logDate)
        {
            DateTime? dayStart = DateTimeHelper.ChangeTime(logDate, 0, 0, 0, 0);
            DateTime? dayEnd = DateTimeHelper.ChangeTime(logDate, 23, 59, 59, 0);

            return await db.DeviceLasers
                .CountAsync(s =>
                    s.ClinicId == clinicId &&
                    s.DeviceId == deviceId &&
                    s.PlusesOut > 0 &&
                    s.CreatedDate >= dayStart &&
                    s.CreatedDate <= dayEnd
                );
        }

        /// <summary>
        /// Returns the previous day's closing reading, or null when that day has no log or the log
        /// has no closing.
        /// </summary>
        private async Task<long?> GetSuggestedOpeningReading(int deviceId, int clinicId, DateTime logDate)
        {
            DateTime previousDate = logDate.Date.AddDays(-1);

            return await db.DeviceDailyLogs
                .Where(s =>
                    s.ClinicId == clinicId &&
                    s.DeviceId == deviceId &&
                    s.LogDate == previousDate &&
                    s.ClosingReading != null)
                .Select(s => s.ClosingReading)
                .FirstOrDefaultAsync();
        }

        /// <summary>
        /// Queries the database, so only saved attachments are seen.
        /// </summary>
        private async Task<bool> HasAttachment(int deviceDailyLogId, DeviceDailyLogReadingTypeEnum readingType)
        {
            return await db.DeviceDailyLogAttachments
                .AnyAsync(s => s.DeviceDailyLogId == deviceDailyLogId && s.ReadingTypeId == readingType);
        }

        /// <summary>
        /// Any non-zero variance goes to review whatever the photos show. Only a zero-variance day
        /// can be Resolved or Incomplete, and it is Incomplete when a photo is missing or the
        /// opening was late or inferred.
        /// </summary>
        /// <summary>
        /// Works out a closed day's pulses, variance and status from its opening and closing
        /// readings.
        /// </summary>
        private async Task ApplyClosingFigures(DeviceDailyLog log, int clinicId)
        {
            // Actual pulses are the counter distance, e.g. opening 120000 and closing 120350
            // give 350. The cast to int only holds while one day's difference fits in an int.
            log.ActualPulses = (int)(log.ClosingReading!.Value - log.OpeningReading!.Value);
            // Registered pulses are a snapshot taken at this moment. DeviceLasers rows added for
            // that day later are not reflected until the figures are worked out again.
            log.RegisteredPulses = await GetRegisteredPulses(log.DeviceId, clinicId, log.LogDate);
            // Variance is registered minus actual. For example, 340 registered against 350 actual
            // gives -10, which is Overreport, and 360 gives +10, which is Underreport.
            log.Variance = log.RegisteredPulses - log.ActualPulses;

            // The null arm maps a missing variance to Match, the same as zero.
            log.VarianceTypeId = log.Variance switch
            {
                null => DeviceDailyLogVarianceTypeEnum.Match,
                0 => DeviceDailyLogVarianceTypeEnum.Match,
                < 0 => DeviceDailyLogVarianceTypeEnum.Overreport,
                _ => DeviceDailyLogVarianceTypeEnum.Underreport,
            };

            // The status is set last because it depends on the variance assigned just above.
            log.StatusId = await DetermineStatusAfterClosing(log);
        }

        private async Task<DeviceDailyLogStatusEnum> DetermineStatusAfterClosing(DeviceDailyLog log)
        {
            bool hasOpeningPhoto = await HasAttachment(log.DeviceDailyLogId, DeviceDailyLogReadingTypeEnum.Opening);
            bool hasClosingPhoto = await HasAttachment(log.DeviceDailyLogId, DeviceDailyLogReadingTypeEnum.Closing);
            bool missingPhoto = !hasOpeningPhoto || !hasClosingPhoto;
            bool hasFlaggedOpening = log.OpeningIsLate || log.OpeningIsInferred;
            bool hasVariance = log.Variance != 0;
            bool missingAnyPhotoRequiredForViolation = hasFlaggedOpening || missingPhoto;

            // Variance is checked first, so a late opening with variance goes to PendingReview
            // rather than Incomplete. A zero-variance day with an inferred opening and both photos
            // becomes Incomplete here, and AddAttachment never resolves it because the opening is
            // flagged. Only ResolveVariance moves it on, to Resolved.
            if (hasVariance)
            {
                return DeviceDailyLogStatusEnum.PendingReview;
            }

            if (missingAnyPhotoRequiredForViolation)
            {
                return DeviceDailyLogStatusEnum.Incomplete;
            }

            return DeviceDailyLogStatusEnum.Resolved;
        }
    }
}
