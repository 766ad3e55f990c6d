/*
 * Schedules, cancels, looks up and sends delayed follow-up messages tied to a clinic's operation
 * records. Schedule checks the request and the caller's notification permission, fills
 * placeholders from the operation record, cancels any earlier pending message for that record and
 * stores a new Pending row, optionally also saving the raw text as a template. Cancel and
 * GetActiveForOperationRecord act only on Pending rows inside the caller's clinic.
 * ProcessDueMessagesAsync takes no user or clinic; it sends up to 30 due Pending rows per call and
 * marks each Sent or Failed. The Status column is the state shared between scheduling and sending.
 */
using Chronicle.Services;
using ClinicModel.OperationRecordSection;
using ClinicService.ClinicUserSection;
using HealthyPlusCommonHelper;
using HealthyPlusCommonHelper.BaseCommonSection.MessageSection;
using HealthyPlusCore.Enums;
using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Models.ClinicSection.ClinicConfig;
using HealthyPlusModel;
using HealthyPlusModel.OperationRecordSection;
using HealthyPlusPost.WhatsApp;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System.Globalization;

namespace ClinicService.OperationRecordSection
{
    public class OperationRecordScheduledMessageService : BaseCommonHelper, IOperationRecordScheduledMessageService
    {
        /// <summary>
        /// Used only for permission checks before any read or write that acts for a user.
        /// </summary>
        private readonly IClinicUserService _clinicUserSer;
        /// <summary>
        /// Performs the actual send for every provider inside ProcessDueMessagesAsync.
        /// </summary>
        private readonly IMessageHelper _messageHelper;
        /// <summary>
        /// Used only when Schedule is asked to also save the message text as a follow-up template.
        /// </summary>
        private readonly IOperationFollowUpMessageTemplateService _followUpTemplateService;

        public OperationRecordScheduledMessageService(
            HealthyPlusContext db,
            IClinicUserService clinicUserSer,
            IMessageHelper messageHelper,
            IOperationFollowUpMessageTemplateService followUpTemplateService,
            IErrorLoggingService errorLogger,
            IHttpContextAccessor httpContextAccessor,
            IExternalApiLoggingService externalLogService) : base(db, externalLogService, errorLogger, httpContextAccessor)
        {
            _clinicUserSer = clinicUserSer;
            _messageHelper = messageHelper;
            _followUpTemplateService = followUpTemplateService;
        }

        public async Task<OperationRecordScheduledMessageViewModel?> Schedule(
            ScheduleOperationFollowUpMessageModel model,
            int clinicId,
            string clinicUserId)
        {
            try
            {
                // Validation failures are thrown rather than returned, so the catch below logs
                // them and rethrows them to the caller.
                if (model.DaysAfter < 0)
                {
                    throw new Exception("DaysAfter must be zero or greater.");
                }

                if (string.IsNullOrWhiteSpace(model.Message))
                {
                    throw new Exception("Message is required.");
                }

                // Missing permission is signalled by a null result, not an exception, so callers
                // must treat null as "not allowed".
                if (!await _clinicUserSer.CheckPermission(clinicUserId, clinicId, PartTypeEnum.Notification,
                        PermissionTypeEnum.UpdateNotification))
                {
                    return null;
                }

                // The record is filtered by clinic as well as id, so another clinic's record is
                // treated as missing. Patient, Operation and Doctor are loaded because
                // ApplyPlaceholders and the template scope read them.
                var record = await db.OperationRecords.Include(s => s.Patient)
                    .Include(s => s.Operation)
                    .Include(s => s.Doctor)
                    .FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.OperationRecordId == model.OperationRecordId);

                // Requires a mobile of at least 10 characters before anything is written; a
                // shorter or empty number aborts the whole schedule.
                if (record?.Patient == null || string.IsNullOrEmpty(record.Patient.Mobile) ||
                    record.Patient.Mobile.Length < 10)
                {
                    throw new Exception("Patient mobile is missing.");
                }

                var feedbackConfig =
                    await ClinicConfig<OperationRecordFeedbackConfig>(clinicId, ClinicConfigTypeEnum.OperationRecordFeedback);
                // Provider precedence: an explicit PostType on the request wins, then the config's
                // ScheduledFollowUpBy, then its general By value.
                var postType = model.PostType ?? feedbackConfig?.ScheduledFollowUpBy ?? feedbackConfig?.By;

                if (postType == null)
                {
                    throw new Exception(
                        "Scheduled follow-up provider is not configured. Please set it from Manager clinic configuration.");
                }

                var messageBody = model.Message.Trim();
                if (model.OperationFollowUpMessageTemplateId is not null)
                {
                    // Only an active template belonging to the same clinic is considered; an
                    // unknown or inactive id is ignored rather than rejected.
                    var selectedTemplate = await db.OperationFollowUpMessageTemplates
                        .AsNoTracking()
                        .FirstOrDefaultAsync(t => t.ClinicId == clinicId &&
                                                  t.OperationFollowUpMessageTemplateId ==
                                                  model.OperationFollowUpMessageTemplateId && t.IsActive);

                    if (selectedTemplate is not null && string.IsNullOrWhiteSpace(model.Message))
                    {
                        messageBody = selectedTemplate.MessageBody;
                    }
                }

                // Placeholders are filled once, here, so the stored body is final text and the
                // sender does no further substitution.
                messageBody = ApplyPlaceholders(messageBody, record, feedbackConfig?.CultureInfo);
                var mobile = NormalizeMobile(record.Patient.Mobile);

                // These earlier Pending rows for the same record are only marked Cancelled here;
                // they are saved in the same SaveChangesAsync as the new row. That keeps at most
                // one pending message per record when the save succeeds.
                var oldMessages = await db.OperationRecordScheduledMessages
                    .Where(s => s.ClinicId == clinicId && s.OperationRecordId == model.OperationRecordId &&
                                s.Status == OperationRecordScheduledMessageStatusEnum.Pending)
                    .ToListAsync();

                foreach (var oldMessage in oldMessages)
                {
                    oldMessage.Status = OperationRecordScheduledMessageStatusEnum.Cancelled;
                }

                // The send time is the operation's calendar day at midnight, taken as UTC, plus
                // DaysAfter days plus 10 hours. With DaysAfter 3 that is 10:00 UTC three days
                // after the operation day; the time of day of OperationDate is dropped.
                var scheduledSendAtUtc = DateTime.SpecifyKind(record.OperationDate.Date, DateTimeKind.Utc)
                    .AddDays(model.DaysAfter).AddHours(10);
                // A time already in the past, such as DaysAfter 0 scheduled after 10:00 UTC on the
                // operation day, is moved to one minute from now so the next processing pass picks
                // it up instead of it being skipped.
                if (scheduledSendAtUtc <= DateTime.UtcNow)
                {
                    scheduledSendAtUtc = DateTime.UtcNow.AddMinutes(1);
                }

                var entity = new OperationRecordScheduledMessage
                {
                    ClinicId = clinicId,
                    ClinicBranchId = record.ClinicBranchId,
                    CreatedId = clinicUserId,
                    CreatedDate = DateTime.UtcNow,
                    Code = await NextCode<OperationRecordScheduledMessage>(clinicId),
                    OperationRecordId = record.OperationRecordId,
                    PatientId = record.PatientId,
                    Mobile = mobile,
                    MessageBody = messageBody,
                    PostType = postType.Value,
                    ScheduledSendAtUtc = scheduledSendAtUtc,
                    Status = OperationRecordScheduledMessageStatusEnum.Pending,
                };

                db.OperationRecordScheduledMessages.Add(entity);
                // The message is persisted before the optional template insert, so a failure in
                // that insert is still rethrown but leaves the scheduled message saved.
                await db.SaveChangesAsync();

                if (model.SaveAsTemplate)
                {
                    // Any scope text other than "category" (compared case-insensitively),
                    // including null, falls back to "operation".
                    var scope = string.Equals(model.SaveAsTemplateScope, "category",
                        StringComparison.OrdinalIgnoreCase)
                        ? "category"
                        : "operation";

                    // The template keeps the trimmed request text with its placeholders still in
                    // place, not the filled messageBody, so it can be reused for other patients.
                    var templateModel = new OperationFollowUpMessageTemplateViewModel
                    {
                        Scope = scope,
                        OperationId = scope == "operation"
                            ? record.OperationId
                            : null,
                        OperationCategoryId = scope == "category"
                            ? record.Operation?.OperationCategoryId
                            : null,
                        DaysAfter = model.DaysAfter,
                        MessageBody = model.Message.Trim(),
                        Name = model.TemplateName,
                        IsActive = true,
                    };

                    // With category scope and an operation that has no category (or no loaded
                    // Operation), both ids are null and the template is silently not saved.
                    if (templateModel.OperationId is not null || templateModel.OperationCategoryId is not null)
                    {
                        await _followUpTemplateService.Insert(templateModel, clinicId, clinicUserId);
                    }
                }

                return Map(entity);
            }
            catch (Exception ex)
            {
                await LogError(ex, model);
                throw;
            }
        }

        /// <summary>
        /// Returns false for missing permission, an id outside the clinic, a row no longer Pending,
        /// or any exception; only a real Pending-to-Cancelled change returns true.
        /// </summary>
        public async Task<bool> Cancel(int operationRecordScheduledMessageId, int clinicId, string clinicUserId)
        {
            try
            {
                if (!await _clinicUserSer.CheckPermission(clinicUserId, clinicId, PartTypeEnum.Notification,
                        PermissionTypeEnum.UpdateNotification))
                {
                    return false;
                }

                var entity = await db.OperationRecordScheduledMessages.FirstOrDefaultAsync(s =>
                    s.ClinicId == clinicId && s.OperationRecordScheduledMessageId == operationRecordScheduledMessageId);

                // Sent, Failed or already Cancelled rows cannot be cancelled, so a message that
                // the sender has already processed is left untouched.
                if (entity == null || entity.Status != OperationRecordScheduledMessageStatusEnum.Pending)
                {
                    return false;
                }

                entity.Status = OperationRecordScheduledMessageStatusEnum.Cancelled;
                entity.ModifiedId = clinicUserId;
                entity.ModifiedDate = DateTime.UtcNow;

                await db.SaveChangesAsync();
                return true;
            }
            catch (Exception ex)
            {
                await LogError(ex, operationRecordScheduledMessageId);
                return false;
            }
        }

        /// <summary>
        /// Returns the pending follow-up for a record, or null when there is none, permission is
        /// missing or an error occurs; it needs only View permission, unlike Schedule and Cancel.
        /// </summary>
        public async Task<OperationRecordScheduledMessageViewModel?> GetActiveForOperationRecord(
            int operationRecordId, int clinicId, string clinicUserId)
        {
            try
            {
                if (!await _clinicUserSer.CheckPermission(clinicUserId, clinicId, PartTypeEnum.Notification,
                        PermissionTypeEnum.View))
                {
                    return null;
                }

                // If several Pending rows exist, the one with the highest id, which is the most
                // recently inserted, is returned.
                var entity = await db.OperationRecordScheduledMessages
                    .Where(s => s.ClinicId == clinicId && s.OperationRecordId == operationRecordId &&
                                s.Status == OperationRecordScheduledMessageStatusEnum.Pending)
                    .OrderByDescending(s => s.OperationRecordScheduledMessageId)
                    .FirstOrDefaultAsync();

                return entity == null ? null : Map(entity);
            }
            catch (Exception ex)
            {
                await LogError(ex, operationRecordId);
                return null;
            }
        }

        /// <summary>
        /// Runs without any user or clinic context, so it applies no permission check and processes
        /// rows from every clinic.
        /// </summary>
        public async Task ProcessDueMessagesAsync(CancellationToken cancellationToken)
        {
            // Only Pending rows whose time has come are taken, oldest first, capped at 30 per
            // call; Failed rows are never picked again, so there is no automatic retry.
            var dueMessages = await db.OperationRecordScheduledMessages
                .Where(s => s.Status == OperationRecordScheduledMessageStatusEnum.Pending &&
                            s.ScheduledSendAtUtc <= DateTime.UtcNow)
                .OrderBy(s => s.ScheduledSendAtUtc)
                .Take(30)
                .ToListAsync(cancellationToken);

            foreach (var scheduledMessage in dueMessages)
            {
                // Cancellation is checked between messages, so a message already being sent is
                // finished and saved before the loop stops.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                try
                {
                    // Provider settings are read per message from that message's own clinic,
                    // because one batch can mix clinics.
                    var feedbackConfig = MessagingCredentialsHelper.FromFeedback(
                        await ClinicConfig<OperationRecordFeedbackConfig>(scheduledMessage.ClinicId,
                            ClinicConfigTypeEnum
                                .OperationRecordFeedback));

                    StringContent? messageContent = null;
                    // Only WhatsApp gets a prebuilt request body; other providers receive null
                    // content and work from the plain text.
                    if (scheduledMessage.PostType == HealthyPlusPostTypeEnum.WhatsApp)
                    {
                        messageContent = WhatsAppInterceptor.GenerateFollowUpMessage(scheduledMessage.Mobile,
                            scheduledMessage.MessageBody);
                    }

                    var isSent = await _messageHelper.Message(
                        scheduledMessage.PostType,
                        scheduledMessage.MessageBody,
                        messageContent,
                        scheduledMessage.Mobile,
                        scheduledMessage.ClinicId,
                        scheduledMessage.CreatedId,
                        feedbackConfig
                    );

                    // SentAtUtc records the attempt time and is set whether the provider reports
                    // success or failure.
                    scheduledMessage.SentAtUtc = DateTime.UtcNow;
                    scheduledMessage.ModifiedDate = DateTime.UtcNow;

                    if (isSent)
                    {
                        scheduledMessage.Status = OperationRecordScheduledMessageStatusEnum.Sent;
                        scheduledMessage.LastError = null;
                    }
                    else
                    {
                        scheduledMessage.Status = OperationRecordScheduledMessageStatusEnum.Failed;
                        scheduledMessage.LastError = "Message provider returned failure.";
                    }
                }
                catch (Exception ex)
                {
                    // An exception while sending fails only this message; its text is stored in
                    // LastError and the loop goes on with the next one.
                    scheduledMessage.Status = OperationRecordScheduledMessageStatusEnum.Failed;
                    scheduledMessage.LastError = ex.Message;
                    scheduledMessage.SentAtUtc = DateTime.UtcNow;
                    scheduledMessage.ModifiedDate = DateTime.UtcNow;
                    await LogError(ex, scheduledMessage.OperationRecordScheduledMessageId);
                }

                // Saving after each message keeps earlier results if a later message or
                // cancellation ends the batch. This save sits outside the try, so a save error
                // stops the loop and propagates to the caller.
                await db.SaveChangesAsync(cancellationToken);
            }
        }

        /// <summary>
        /// Replaces {1} with the patient's full name, {2} with the operation name, {3} with the
        /// doctor's name and {4} with the operation date as a long weekday-day-month-year text.
        /// Missing related data becomes an empty string.
        /// </summary>
        private static string ApplyPlaceholders(string message, OperationRecord record, string? cultureInfo)
        {
            // An empty or null culture falls back to ar-EG; an unknown culture name makes the
            // CultureInfo constructor throw, which aborts Schedule.
            var culture = string.IsNullOrEmpty(cultureInfo) ? new CultureInfo("ar-EG") : new CultureInfo(cultureInfo);

            return message
                .Replace("{1}", record.Patient?.FullName ?? "")
                .Replace("{2}", record.Operation?.Name ?? "")
                .Replace("{3}", record.Doctor?.Name ?? "")
                .Replace("{4}",
            record.OperationDate.ToString("dddd, dd MMMM yyyy", culture));
        }

        private static string NormalizeMobile(string mobile)
        {
            // Adds a leading "+2" when absent and then removes every "+", so "01…" becomes "201…"
            // and "+201…" becomes "201…".
            if (!mobile.StartsWith("+2"))
            {
                mobile = "+2" + mobile;
            }

            return mobile.Replace("+", "");
        }

        /// <summary>
        /// Copies only the fields the caller needs; Mobile, Code, clinic, branch and patient ids
        /// stay on the entity and are not exposed.
        /// </summary>
        private static OperationRecordScheduledMessageViewModel Map(OperationRecordScheduledMessage entity)
        {
            return new OperationRecordScheduledMessageViewModel
            {
                OperationRecordScheduledMessageId = entity.OperationRecordScheduledMessageId,
                OperationRecordId = entity.OperationRecordId,
                MessageBody = entity.MessageBody,
                PostType = entity.PostType,
                ScheduledSendAtUtc = entity.ScheduledSendAtUtc,
                Status = entity.Status,
                SentAtUtc = entity.SentAtUtc,
                LastError = entity.LastError,
            };
        }
    }
}
