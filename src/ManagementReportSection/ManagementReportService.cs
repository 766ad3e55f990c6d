/*
 * Builds a WhatsApp text listing the bookings done without an operation and sends it to each
 * manager mobile in the clinic's Booking config. ProcessDueReportsAsync walks the clinics that
 * have a Booking config and, once the configured UTC hour has passed, asks for today's report as a
 * scheduled send. A scheduled send first looks in ManagementReportLogs for the same clinic, report
 * type and day, and afterwards writes a log row with its counts. That log table is the shared
 * state that limits scheduled sends to one a day.
 */
using System.Globalization;
using System.Text;
using Chronicle.Services;
using ClinicModel.BookingSection;
using ClinicModel.ManagementReportSection;
using HealthyPlusCommonHelper;
using HealthyPlusCommonHelper.BookingSection;
using HealthyPlusCore.Enums;
using HealthyPlusCore.Models.BookingSection;
using HealthyPlusCore.Models.ClinicSection.ClinicConfig;
using HealthyPlusModel;
using HealthyPlusModel.ManagementReportSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace ClinicService.ManagementReportSection
{
    /// <summary>
    /// Sends the bookings-done-without-operation report to the managers' numbers in the clinic's
    /// Booking settings, from the clinic's WhatsApp sender.
    /// </summary>
    public class ManagementReportService : BaseCommonHelper, IManagementReportService
    {
        private readonly IBookingCommonHelper _bookingCommonHelper;
        private readonly IMessageHelper _messageHelper;

        public ManagementReportService(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor,
            IBookingCommonHelper bookingCommonHelper, IMessageHelper messageHelper)
            : base(db, externalLogService, errorLogger, httpContextAccessor)
        {
            _bookingCommonHelper = bookingCommonHelper;
            _messageHelper = messageHelper;
        }

        /// <summary>
        /// reportDate narrows the report to that day. A scheduled send goes once a day: the log of
        /// the day's send stops a second one.
        /// </summary>
        public async Task<ManagementReportSendResultViewModel> SendDoneWithoutOperationReportWhatsApp(BookingSearchModel model, int clinicId, string clinicUserId, bool isScheduled = false, DateTime? reportDate = null)
        {
            // Narrows the range to the whole day: day D at 14:30 gives DateFrom D 00:00 and DateTo
            // D 23:59:59.9999999, one tick before the next midnight.
            if (reportDate.HasValue)
            {
                model.DateFrom = reportDate.Value.Date;
                model.DateTo = reportDate.Value.Date.AddDays(1).AddTicks(-1);
            }
            // The log day is DateFrom's date, or today in UTC when there is no start. The
            // duplicate check and the log row both use it.
            var day = (model.DateFrom ?? DateTime.UtcNow).Date;
            var result = new ManagementReportSendResultViewModel();
            // Only scheduled sends are checked here; a manual call skips the check and is never
            // logged.
            if (isScheduled && await db.ManagementReportLogs.AnyAsync(s => s.ClinicId == clinicId && s.ReportType == ManagementReportTypeEnum.DoneWithoutOperation && s.ReportDate == day))
            {
                result.AlreadySent = true;
                return result;
            }

            // Config, credentials and rows are loaded before the recipient check, so RowCount is
            // filled even when nothing can be sent.
            var config = await ClinicConfig<BookingConfig>(clinicId, ClinicConfigTypeEnum.Booking);
            var credentials = await ClinicSenderCredentials(clinicId);
            // The helper's Data is cast directly to List<BookingViewModel>.
            var rows = (List<BookingViewModel>)(await _bookingCommonHelper.DoneWithoutOperationReport(model, clinicId, null)).Data!;
            result.RowCount = rows.Count;
            // Missing recipients are checked before a missing sender, so at most one of the two
            // errors is added.
            if (config.ManagementReportMobiles.Count == 0)
            {
                result.Errors.Add("No report recipients are set");
            }
            else if (credentials == null)
            {
                result.Errors.Add("The clinic has no active WhatsApp sender");
            }
            else
            {
                // The header carries the count, then one line per booking: code, date, patient
                // name and phone, and doctor. With zero rows only the header goes out.
                var text = new StringBuilder($"Bookings done without an operation: {rows.Count}");
                foreach (var row in rows)
                {
                    // Formatting with InvariantCulture keeps the slashes in dd/MM/yyyy whatever
                    // the server's culture is.
                    text.Append($"\n#{row.Code} {row.Date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)} {row.PatientName} {row.PatientPhone} - {row.DoctorName}");
                }
                foreach (var mobile in config.ManagementReportMobiles)
                {
                    // Each mobile gets its own send. A false result puts that mobile in FailedTo
                    // and the loop moves on to the next one.
                    bool sent = await _messageHelper.Message(HealthyPlusPostTypeEnum.WhatsApp, text.ToString(), null, mobile, clinicId, clinicUserId, credentials);
                    (sent ? result.SentTo : result.FailedTo).Add(mobile);
                }
            }

            // The log is written whether the report was sent, failed or was skipped. Later
            // scheduled calls for that day therefore return AlreadySent, even if there were no
            // recipients or no sender.
            if (isScheduled)
            {
                // Status is Success if any mobile got the report, Failure if every attempt failed,
                // and Skipped when none was tried. For example, three mobiles with one sent gives
                // Success.
                await db.ManagementReportLogs.AddAsync(new ManagementReportLog
                {
                    ClinicId = clinicId,
                    ReportType = ManagementReportTypeEnum.DoneWithoutOperation,
                    ReportDate = day,
                    TotalCount = config.ManagementReportMobiles.Count,
                    SentCount = result.SentTo.Count,
                    FailedCount = result.FailedTo.Count,
                    Status = result.SentTo.Count > 0 ? ManagementReportLogStatusEnum.Success : result.FailedTo.Count > 0 ? ManagementReportLogStatusEnum.Failure : ManagementReportLogStatusEnum.Skipped,
                    FailureReasons = result.Errors.FirstOrDefault(),
                    CreatedDate = DateTime.UtcNow
                });
                await db.SaveChangesAsync();
            }
            return result;
        }

        /// <summary>
        /// For each clinic whose report hour (UTC) has come, sends the day's report once.
        /// </summary>
        public async Task ProcessDueReportsAsync(CancellationToken cancellationToken)
        {
            // Only clinics with a Booking config row are candidates; Distinct makes sure a clinic
            // is visited once.
            var clinicIds = await db.ClinicConfigs.Where(s => s.ConfigId == ClinicConfigTypeEnum.Booking).Select(s => s.ClinicId).Distinct().ToListAsync(cancellationToken);
            foreach (var clinicId in clinicIds)
            {
                // Cancellation is checked only between clinics. The token is not passed on, so a
                // send already under way runs to its end.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                var config = await ClinicConfig<BookingConfig>(clinicId, ClinicConfigTypeEnum.Booking);
                // A clinic with no hour set is skipped. With hour 7, every run from 07:00 UTC
                // onward asks to send, and the day's log turns all runs after the first into
                // no-ops.
                if (config.ManagementReportSendHour is int hour && DateTime.UtcNow.Hour >= hour)
                {
                    // The request covers all branches, acts as the System user type name and is
                    // marked scheduled for today's UTC date.
                    await SendDoneWithoutOperationReportWhatsApp(new BookingSearchModel { AllBranches = true }, clinicId, nameof(UserTypeEnum.System), true, DateTime.UtcNow.Date);
                }
            }
        }
    }
}
