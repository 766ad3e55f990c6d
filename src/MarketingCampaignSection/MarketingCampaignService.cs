/*
 * Runs clinic marketing campaigns that send one message body to a filtered set of patients through
 * chosen senders. Launch checks the input, builds the audience with BuildAudienceQuery and, inside
 * a transaction, writes the campaign, its sender links and one pending message per recipient with
 * staggered send times. ProcessDueMessagesAsync later sends due pending messages of running
 * campaigns through the message helper and marks a campaign completed once none are left pending.
 * Pause, Resume and Cancel move the campaign status, and Resume also spreads the pending messages
 * again from the current time. All methods share the base class's db context, so log rows queued
 * by AddLog are written only by the caller's next SaveChangesAsync.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ClinicModel.MarketingCampaignSection;
using ClinicService.ClinicUserSection;
using HealthyPlusCore.Enums;
using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Helpers;
using HealthyPlusCore.Models;
using HealthyPlusCore.Models.ClinicSection.ClinicConfig;
using HealthyPlusModel;
using HealthyPlusModel.MarketingCampaignSection;
using HealthyPlusModel.OperationRecordSection;
using HealthyPlusModel.PatientSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using MarketingCampaignMessageModel = HealthyPlusModel.MarketingCampaignSection.MarketingCampaignMessage;
using MarketingCampaignModel = HealthyPlusModel.MarketingCampaignSection.MarketingCampaign;

namespace ClinicService.MarketingCampaignSection
{
    /// <summary>
    /// Uses the db context, LogError and NextCode supplied by the base helper. Each public method
    /// first checks a MarketingCampaign permission for the calling clinic user.
    /// </summary>
    public class MarketingCampaignService : HealthyPlusCommonHelper.BaseCommonHelper, IMarketingCampaignService
    {
        private readonly IClinicUserService _clinicUserService;
        private readonly HealthyPlusCommonHelper.IMessageHelper _messageHelper;
        /// <summary>
        /// Launch serializes the audience filter with these camelCase options and MapCampaign
        /// deserializes it with the same options. Property matching is case-sensitive by default,
        /// so both sides must keep the same naming policy or stored filters will not read back.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        public MarketingCampaignService(HealthyPlusContext db,
            IClinicUserService clinicUserService,
            HealthyPlusCommonHelper.IMessageHelper messageHelper,
            Chronicle.Services.IExternalApiLoggingService externalLogService,
            Chronicle.Services.IErrorLoggingService errorLogger,
            IHttpContextAccessor httpContextAccessor) : base(db, externalLogService, errorLogger, httpContextAccessor)
        {
            _clinicUserService = clinicUserService;
            _messageHelper = messageHelper;
        }

        /// <summary>
        /// Returns null both when View permission is denied and when an exception is caught and
        /// logged, so a null result does not say which of the two happened.
        /// </summary>
        public async Task<HealthyPlusCore.Models.SearchResponseViewModel> Search(MarketingCampaignSearchModel model, int clinicId, string clinicUserId)
        {
            try
            {
                if (!await _clinicUserService.CheckPermission(clinicUserId, clinicId, PartTypeEnum.MarketingCampaign, PermissionTypeEnum.View))
                {
                    return null;
                }

                // Title is a substring match and Status is an exact match. Either is skipped when
                // empty or null. Both sides of the status test are cast to nullable int, so a null
                // model.Status turns that filter off. Newest-first ordering gives Skip/Take a
                // fixed order across pages.
                var query = db.MarketingCampaigns
                    .Include(s => s.Created)
                    .Where(s => s.ClinicId == clinicId
                        && (string.IsNullOrEmpty(model.Title) || s.Title.Contains(model.Title))
                        && (model.Status == null || (int?)s.Status == (int?)model.Status))
                    .AsNoTracking()
                    .OrderByDescending(s => s.CreatedDate);

                // Total counts every matching row before paging. For example, 45 matches with Skip
                // 20 and Take 20 give Total 45 and 20 rows.
                var total = await query.CountAsync();
                var list = await query.Skip(model.Skip).Take(model.Take).ToListAsync();

                var ids = list.Select(s => s.MarketingCampaignId).ToList();
                // Message counts are fetched for this page's campaigns only, in one grouped query.
                // GetStatsMap creates an entry for every id, so each campaign gets counts, which
                // are zero when it has no messages.
                var stats = await GetStatsMap(ids);

                return new HealthyPlusCore.Models.SearchResponseViewModel
                {
                    Total = total,
                    Data = list.Select(s => MapCampaign(s, stats.GetValueOrDefault(s.MarketingCampaignId))).ToList()
                };
            }
            catch (Exception exp)
            {
                await LogError(exp, model);
                return null;
            }
        }

        public async Task<MarketingCampaignViewModel> GetById(int id, int clinicId, string clinicUserId)
        {
            try
            {
                if (!await _clinicUserService.CheckPermission(clinicUserId, clinicId, PartTypeEnum.MarketingCampaign, PermissionTypeEnum.View))
                {
                    return null;
                }

                // Filtering by clinic as well as id means an id belonging to another clinic
                // returns null, just like an id that does not exist.
                var entity = await db.MarketingCampaigns
                    .Include(s => s.Created)
                    .Include(s => s.MarketingCampaignSender)
                    .ThenInclude(s => s.ClinicSmmSender)
                    .AsNoTracking()
                    .FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.MarketingCampaignId == id);

                if (entity == null) return null;

                // Reuses the grouped stats query with a single id, so the detail view shows the
                // same per-status counts as the search list.
                var stats = await GetStatsMap(new List<int> { id });
                var result = MapCampaign(entity, stats.GetValueOrDefault(id));
                // Sender ids and details come from the link rows loaded by the Include/ThenInclude
                // above. AccessToken is replaced with a fixed mask, so the stored token is not
                // part of the result.
                result.SenderIds = entity.MarketingCampaignSender.Select(s => s.ClinicSmmSenderId).ToList();
                result.Senders = entity.MarketingCampaignSender
                    .Select(s => new ClinicSmmSenderViewModel
                    {
                        ClinicSmmSenderId = s.ClinicSmmSender.ClinicSmmSenderId,
                        Name = s.ClinicSmmSender.Name,
                        InstanceId = s.ClinicSmmSender.InstanceId,
                        AccessToken = "********",
                        IsActive = s.ClinicSmmSender.IsActive
                    }).ToList();
                return result;
            }
            catch (Exception exp)
            {
                await LogError(exp, id);
                return null;
            }
        }

        /// <summary>
        /// Requires Add permission, the same as Launch, and returns 0 when it is denied. Unlike the
        /// read methods, it logs and then rethrows exceptions instead of returning a fallback
        /// value.
        /// </summary>
        public async Task<int> PreviewAudience(MarketingCampaignPreviewModel model, int clinicId, string clinicUserId)
        {
            try
            {
                if (!await _clinicUserService.CheckPermission(clinicUserId, clinicId, PartTypeEnum.MarketingCampaign, PermissionTypeEnum.Add))
                {
                    return 0;
                }

                // Counts the same query that Launch loads, so the preview matches the launch as
                // long as patient data does not change in between.
                var query = BuildAudienceQuery(model.AudienceType, model.AudienceFilter, clinicId);
                return await query.CountAsync();
            }
            catch (Exception exp)
            {
                await LogError(exp, model);
                throw;
            }
        }

        public async Task<MarketingCampaignViewModel> Launch(MarketingCampaignLaunchModel model, int clinicId, string clinicUserId)
        {
            // The transaction covers the campaign insert, its first save and every row added
            // afterwards. A failure at any step rolls all of them back. An early return for denied
            // permission disposes the transaction before anything has been written.
            using var transaction = await db.Database.BeginTransactionAsync();
            try
            {
                if (!await _clinicUserService.CheckPermission(clinicUserId, clinicId, PartTypeEnum.MarketingCampaign, PermissionTypeEnum.Add))
                {
                    return null;
                }

                // Each validation failure throws a plain Exception. The catch block rolls back,
                // logs and rethrows it, so the caller receives this message.
                if (string.IsNullOrWhiteSpace(model.Title) || string.IsNullOrWhiteSpace(model.MessageBody))
                {
                    throw new Exception("Title and message are required.");
                }

                // Delays are in whole seconds. The minimum must be at least 5 and the maximum at
                // least the minimum. For example, 5 and 5 give a fixed 5-second gap between
                // messages.
                if (model.DelayMinSeconds < 5)
                {
                    throw new Exception("Minimum delay must be at least 5 seconds.");
                }

                if (model.DelayMaxSeconds < model.DelayMinSeconds)
                {
                    throw new Exception("Maximum delay must be greater than or equal to minimum delay.");
                }

                if (model.SenderIds == null || model.SenderIds.Count == 0)
                {
                    throw new Exception("Select at least one SMM sender.");
                }

                // Loads only active senders of this clinic among the requested ids. Comparing
                // against the distinct count allows repeated ids but rejects any unknown, foreign
                // or inactive id. For example, [3, 3, 7] with sender 7 inactive loads 1 sender
                // against 2 distinct ids and throws.
                var senders = await db.ClinicSmmSenders
                    .Where(s => s.ClinicId == clinicId && s.IsActive && model.SenderIds.Contains(s.ClinicSmmSenderId))
                    .ToListAsync();

                if (senders.Count != model.SenderIds.Distinct().Count())
                {
                    throw new Exception("One or more senders are invalid or inactive.");
                }

                var recipientsQuery = BuildAudienceQuery(model.AudienceType, model.AudienceFilter, clinicId);
                // The whole audience is loaded into memory because every recipient becomes a
                // message row. An empty audience aborts before anything is written.
                var recipients = await recipientsQuery.ToListAsync();
                if (recipients.Count == 0)
                {
                    throw new Exception("No recipients match the selected audience.");
                }

                var campaign = new MarketingCampaignModel
                {
                    ClinicId = clinicId,
                    CreatedId = clinicUserId,
                    CreatedDate = DateTime.UtcNow,
                    Code = await NextCode<MarketingCampaignModel>(clinicId),
                    Title = model.Title.Trim(),
                    MessageBody = model.MessageBody.Trim(),
                    AudienceType = model.AudienceType,
                    AudienceFilterJson = model.AudienceFilter == null ? null : JsonSerializer.Serialize(model.AudienceFilter, JsonOptions),
                    DelayMinSeconds = model.DelayMinSeconds,
                    DelayMaxSeconds = model.DelayMaxSeconds,
                    Status = MarketingCampaignStatusEnum.Running,
                    TotalRecipients = recipients.Count,
                    LaunchedAtUtc = DateTime.UtcNow,
                };

                await db.MarketingCampaigns.AddAsync(campaign);
                // This first save gives campaign.MarketingCampaignId its value, which the sender
                // links and messages below need.
                await db.SaveChangesAsync();

                // Distinct stops repeated sender ids from creating duplicate link rows.
                foreach (var senderId in model.SenderIds.Distinct())
                {
                    await db.MarketingCampaignSenders.AddAsync(new MarketingCampaignSender
                    {
                        MarketingCampaignId = campaign.MarketingCampaignId,
                        ClinicSmmSenderId = senderId
                    });
                }

                // The first message is due immediately, and each later message is scheduled after
                // the random delay drawn for the message before it. For example, delays of 7 and 5
                // seconds put three messages at offsets 0, 7 and 12 seconds.
                var scheduleAt = DateTime.UtcNow;
                // One code is fetched for the batch and then offset by the loop index. A base of
                // 100 with three recipients gives codes 100, 101 and 102.
                var messageCode = await NextCode<MarketingCampaignMessageModel>(clinicId);
                for (int i = 0; i < recipients.Count; i++)
                {
                    var recipient = recipients[i];
                    // Senders are used round-robin in the order they were loaded. Five recipients
                    // with senders A and B get A, B, A, B, A.
                    var sender = senders[i % senders.Count];
                    // The upper bound of Random.Shared.Next is exclusive, so the +1 makes the
                    // maximum reachable. A range of 5 to 10 draws any whole number of seconds from
                    // 5 to 10.
                    var delay = Random.Shared.Next(model.DelayMinSeconds, model.DelayMaxSeconds + 1);

                    await db.MarketingCampaignMessages.AddAsync(new MarketingCampaignMessageModel
                    {
                        ClinicId = clinicId,
                        CreatedId = clinicUserId,
                        CreatedDate = DateTime.UtcNow,
                        Code = messageCode + i,
                        MarketingCampaignId = campaign.MarketingCampaignId,
                        PatientId = recipient.PatientId,
                        PatientName = recipient.FullName,
                        Mobile = recipient.Mobile,
                        ClinicSmmSenderId = sender.ClinicSmmSenderId,
                        ScheduledSendAtUtc = scheduleAt,
                        Status = MarketingCampaignMessageStatusEnum.Pending
                    });

                    scheduleAt = scheduleAt.AddSeconds(delay);
                }

                await AddLog(campaign.MarketingCampaignId, clinicId, clinicUserId, MarketingCampaignLogActionEnum.Created, "Campaign created.");
                await AddLog(campaign.MarketingCampaignId, clinicId, clinicUserId, MarketingCampaignLogActionEnum.Launched, $"Launched with {recipients.Count} recipients, delay {model.DelayMinSeconds}-{model.DelayMaxSeconds}s (random).");
                // This second save writes the sender links, all messages and both log rows in the
                // same transaction.
                await db.SaveChangesAsync();

                await transaction.CommitAsync();
                // Reloads the campaign after the commit so the result carries its stats, all
                // pending at this point. GetById checks View permission, so a user with Add but
                // without View gets null here even though the launch was committed.
                return await GetById(campaign.MarketingCampaignId, clinicId, clinicUserId);
            }
            catch (Exception exp)
            {
                // Rolls back first so nothing partial stays, then logs the error and rethrows it
                // to the caller.
                await transaction.RollbackAsync();
                await LogError(exp, model);
                throw;
            }
        }

        /// <summary>
        /// Works only from Running. A campaign in any other state makes ChangeStatus return false.
        /// Paused campaigns are skipped by ProcessDueMessagesAsync, so their pending messages wait.
        /// </summary>
        public async Task<bool> Pause(int id, int clinicId, string clinicUserId)
        {
            return await ChangeStatus(id, clinicId, clinicUserId, MarketingCampaignStatusEnum.Running, MarketingCampaignStatusEnum.Paused, MarketingCampaignLogActionEnum.Paused, PermissionTypeEnum.Edit, "Campaign paused.");
        }

        /// <summary>
        /// Works only from Paused. ChangeStatus reschedules the pending messages so they do not all
        /// fall due at once after a long pause.
        /// </summary>
        public async Task<bool> Resume(int id, int clinicId, string clinicUserId)
        {
            return await ChangeStatus(id, clinicId, clinicUserId, MarketingCampaignStatusEnum.Paused, MarketingCampaignStatusEnum.Running, MarketingCampaignLogActionEnum.Resumed, PermissionTypeEnum.Edit, "Campaign resumed.");
        }

        /// <summary>
        /// Needs Delete permission and works from any status except Completed and Cancelled. Only
        /// pending messages are cancelled. Sent and failed messages keep their status.
        /// </summary>
        public async Task<bool> Cancel(int id, int clinicId, string clinicUserId)
        {
            try
            {
                if (!await _clinicUserService.CheckPermission(clinicUserId, clinicId, PartTypeEnum.MarketingCampaign, PermissionTypeEnum.Delete))
                {
                    return false;
                }

                var campaign = await db.MarketingCampaigns.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.MarketingCampaignId == id);
                if (campaign == null || campaign.Status == MarketingCampaignStatusEnum.Completed || campaign.Status == MarketingCampaignStatusEnum.Cancelled)
                {
                    return false;
                }

                var pending = await db.MarketingCampaignMessages
                    .Where(s => s.MarketingCampaignId == id && s.Status == MarketingCampaignMessageStatusEnum.Pending)
                    .ToListAsync();

                foreach (var message in pending)
                {
                    message.Status = MarketingCampaignMessageStatusEnum.Cancelled;
                }

                // The message updates, campaign status and log row are written together by the
                // single save below.
                campaign.Status = MarketingCampaignStatusEnum.Cancelled;
                campaign.ModifiedId = clinicUserId;
                campaign.ModifiedDate = DateTime.UtcNow;

                await AddLog(id, clinicId, clinicUserId, MarketingCampaignLogActionEnum.Cancelled, $"Cancelled {pending.Count} pending messages.");
                await db.SaveChangesAsync();
                return true;
            }
            catch (Exception exp)
            {
                await LogError(exp, id);
                return false;
            }
        }

        /// <summary>
        /// Returns one campaign's messages for this clinic in scheduled order. Term matches the
        /// patient name, the mobile number or the message code as text.
        /// </summary>
        public async Task<HealthyPlusCore.Models.SearchResponseViewModel> SearchMessages(MarketingCampaignMessageSearchModel model, int clinicId, string clinicUserId)
        {
            try
            {
                if (!await _clinicUserService.CheckPermission(clinicUserId, clinicId, PartTypeEnum.MarketingCampaign, PermissionTypeEnum.View))
                {
                    return null;
                }

                var query = db.MarketingCampaignMessages
                    .Include(s => s.ClinicSmmSender)
                    .Where(s => s.ClinicId == clinicId
                        && s.MarketingCampaignId == model.MarketingCampaignId
                        && (model.Status == null || (int?)s.Status == (int?)model.Status)
                        && (string.IsNullOrEmpty(model.Term)
                            || s.PatientName.Contains(model.Term)
                            || s.Mobile.Contains(model.Term)
                            || s.Code.ToString().Contains(model.Term)))
                    .AsNoTracking()
                    .OrderBy(s => s.ScheduledSendAtUtc);

                var response = new HealthyPlusCore.Models.SearchResponseViewModel();
                // Total is counted before paging. The page is then projected to view models inside
                // the database query, so the sender name is read as part of that query.
                response.Total = await query.CountAsync();
                response.Data = await query
                    .Skip(model.Skip)
                    .Take(model.Take)
                    .Select(s => new MarketingCampaignMessageViewModel
                    {
                        MarketingCampaignMessageId = s.MarketingCampaignMessageId,
                        PatientId = s.PatientId,
                        Code = s.Code,
                        PatientName = s.PatientName,
                        Mobile = s.Mobile,
                        SenderName = s.ClinicSmmSender.Name,
                        Status = s.Status,
                        ScheduledSendAtUtc = s.ScheduledSendAtUtc,
                        SentAtUtc = s.SentAtUtc,
                        LastError = s.LastError
                    })
                    .ToListAsync();

                return response;
            }
            catch (Exception exp)
            {
                await LogError(exp, model);
                return null;
            }
        }

        /// <summary>
        /// Returns the newest entries first. A campaign of another clinic, or one with no logs,
        /// gives an empty list. Denied permission or an error gives null.
        /// </summary>
        public async Task<List<MarketingCampaignLogViewModel>> GetLogs(int marketingCampaignId, int clinicId, string clinicUserId)
        {
            try
            {
                if (!await _clinicUserService.CheckPermission(clinicUserId, clinicId, PartTypeEnum.MarketingCampaign, PermissionTypeEnum.View))
                {
                    return null;
                }

                return await db.MarketingCampaignLogs
                    .Where(s => s.ClinicId == clinicId && s.MarketingCampaignId == marketingCampaignId)
                    .OrderByDescending(s => s.CreatedDate)
                    .Select(s => new MarketingCampaignLogViewModel
                    {
                        MarketingCampaignLogId = s.MarketingCampaignLogId,
                        Action = s.Action,
                        Notes = s.Notes,
                        CreatedDate = s.CreatedDate
                    })
                    .ToListAsync();
            }
            catch (Exception exp)
            {
                await LogError(exp, marketingCampaignId);
                return null;
            }
        }

        /// <summary>
        /// Takes no clinic or user, so it serves due messages across all clinics. Each call handles
        /// at most 20 messages, oldest scheduled first, and only pending ones whose time has passed
        /// and whose campaign is Running.
        /// </summary>
        public async Task ProcessDueMessagesAsync(CancellationToken cancellationToken)
        {
            var dueMessages = await db.MarketingCampaignMessages
                .Include(s => s.MarketingCampaign)
                .Include(s => s.ClinicSmmSender)
                .Where(s => s.Status == MarketingCampaignMessageStatusEnum.Pending
                    && s.ScheduledSendAtUtc <= DateTime.UtcNow
                    && s.MarketingCampaign.Status == MarketingCampaignStatusEnum.Running)
                .OrderBy(s => s.ScheduledSendAtUtc)
                .Take(20)
                .ToListAsync(cancellationToken);

            foreach (var message in dueMessages)
            {
                // Cancellation is checked between messages. Every message handled before it was
                // requested has already been saved.
                if (cancellationToken.IsCancellationRequested) break;

                try
                {
                    // Credentials come from the sender assigned to this message at launch, so the
                    // round-robin spread chosen then is kept.
                    var credentials = new MessagingCredentialsConfig
                    {
                        SMMControlAccessToken = message.ClinicSmmSender.AccessToken,
                        SMMControlInstanceId = message.ClinicSmmSender.InstanceId
                    };

                    // The mobile number is normalized only for sending. The stored value stays as
                    // it was.
                    var success = await _messageHelper.Message(
                        HealthyPlusPostTypeEnum.SmartClinic,
                        message.MarketingCampaign.MessageBody,
                        (StringContent)null,
                        NormalizeMobile(message.Mobile),
                        message.ClinicId,
                        message.CreatedId,
                        credentials
                    );

                    // SentAtUtc is set whether or not the send succeeds, so it records the time of
                    // the attempt.
                    message.SentAtUtc = DateTime.UtcNow;
                    message.ModifiedDate = DateTime.UtcNow;

                    if (success)
                    {
                        message.Status = MarketingCampaignMessageStatusEnum.Sent;
                        message.LastError = null;
                    }
                    else
                    {
                        message.Status = MarketingCampaignMessageStatusEnum.Failed;
                        message.LastError = "SMM Control returned failure.";
                    }
                }
                catch (Exception exp)
                {
                    // An exception also marks the message Failed, storing the exception text. The
                    // message then leaves Pending, so later calls do not pick it up again.
                    message.Status = MarketingCampaignMessageStatusEnum.Failed;
                    message.LastError = exp.Message;
                    message.SentAtUtc = DateTime.UtcNow;
                    message.ModifiedDate = DateTime.UtcNow;
                    await LogError(exp, message.MarketingCampaignMessageId);
                }

                // Saving after each message keeps finished messages recorded even if a later one
                // throws outside the inner catch. The completion check then sees this message's
                // new status.
                await db.SaveChangesAsync(cancellationToken);
                await TryCompleteCampaign(message.MarketingCampaignId, cancellationToken);
            }
        }

        /// <summary>
        /// Marks the campaign Completed only when none of its messages are pending and it is still
        /// Running. Paused and Cancelled campaigns are left as they are. The log row names the
        /// campaign's creator because no user takes part here.
        /// </summary>
        private async Task TryCompleteCampaign(int campaignId, CancellationToken cancellationToken)
        {
            var hasPending = await db.MarketingCampaignMessages
                .AnyAsync(s => s.MarketingCampaignId == campaignId && s.Status == MarketingCampaignMessageStatusEnum.Pending, cancellationToken);

            if (hasPending) return;

            var campaign = await db.MarketingCampaigns.FirstOrDefaultAsync(s => s.MarketingCampaignId == campaignId, cancellationToken);
            if (campaign == null || campaign.Status != MarketingCampaignStatusEnum.Running) return;

            campaign.Status = MarketingCampaignStatusEnum.Completed;
            campaign.CompletedAtUtc = DateTime.UtcNow;
            await db.MarketingCampaignLogs.AddAsync(new MarketingCampaignLog
            {
                MarketingCampaignId = campaignId,
                ClinicId = campaign.ClinicId,
                Action = MarketingCampaignLogActionEnum.Completed,
                Notes = "All messages processed.",
                CreatedId = campaign.CreatedId,
                CreatedDate = DateTime.UtcNow
            }, cancellationToken);
            // Saves on its own because it runs after the caller has already saved the message
            // update.
            await db.SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// Serves both Pause and Resume. The status condition in the query means a call in the
        /// wrong state finds nothing and returns false, for example Pause on a campaign that is
        /// already Paused.
        /// </summary>
        private async Task<bool> ChangeStatus(int id, int clinicId, string clinicUserId, MarketingCampaignStatusEnum from, MarketingCampaignStatusEnum to, MarketingCampaignLogActionEnum action, PermissionTypeEnum permission, string notes)
        {
            try
            {
                if (!await _clinicUserService.CheckPermission(clinicUserId, clinicId, PartTypeEnum.MarketingCampaign, permission))
                {
                    return false;
                }

                var campaign = await db.MarketingCampaigns.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.MarketingCampaignId == id && s.Status == from);
                if (campaign == null) return false;

                campaign.Status = to;
                campaign.ModifiedId = clinicUserId;
                campaign.ModifiedDate = DateTime.UtcNow;

                if (to == MarketingCampaignStatusEnum.Running)
                {
                    // Pending messages are spread again from now, in their original order, with
                    // the campaign's configured random delays between them.
                    var scheduleAt = DateTime.UtcNow;
                    var pending = await db.MarketingCampaignMessages
                        .Where(s => s.MarketingCampaignId == id && s.Status == MarketingCampaignMessageStatusEnum.Pending)
                        .OrderBy(s => s.ScheduledSendAtUtc)
                        .ToListAsync();
                    foreach (var message in pending)
                    {
                        message.ScheduledSendAtUtc = scheduleAt;
                        // The first pending message is set to the current time, so it is due on
                        // the next ProcessDueMessagesAsync pass.
                        scheduleAt = scheduleAt.AddSeconds(Random.Shared.Next(campaign.DelayMinSeconds, campaign.DelayMaxSeconds + 1));
                    }
                }

                // The log row is saved in the same call as the status change and any new schedule.
                await AddLog(id, clinicId, clinicUserId, action, notes);
                await db.SaveChangesAsync();
                return true;
            }
            catch (Exception exp)
            {
                await LogError(exp, id);
                return false;
            }
        }

        /// <summary>
        /// Only adds the row to the context. The caller's later SaveChangesAsync persists it,
        /// together with the caller's other changes.
        /// </summary>
        private async Task AddLog(int campaignId, int clinicId, string clinicUserId, MarketingCampaignLogActionEnum action, string notes)
        {
            await db.MarketingCampaignLogs.AddAsync(new MarketingCampaignLog
            {
                MarketingCampaignId = campaignId,
                ClinicId = clinicId,
                Action = action,
                Notes = notes,
                CreatedId = clinicUserId,
                CreatedDate = DateTime.UtcNow
            });
        }

        private IQueryable<AudienceRecipient> BuildAudienceQuery(MarketingCampaignAudienceTypeEnum audienceType, MarketingCampaignAudienceFilter filter, int clinicId)
        {
            // A null filter is treated as an empty one: no classifications, no operation lists,
            // and the default inactivity period.
            filter ??= new MarketingCampaignAudienceFilter();

            // True when either operation list has at least one entry. A null or empty list counts
            // as absent.
            var hasOperationFilter = (filter.OperationList?.Count > 0) || (filter.OperationCategoryList?.Count > 0);
            var isInactiveAudience = audienceType == MarketingCampaignAudienceTypeEnum.SelectedInactiveMonths;

            // Keeps this clinic's patients whose stored mobile is at least 10 characters long,
            // counted without trimming. Every audience type starts from this set.
            var patientsQuery = db.Patients.Where(p => p.ClinicId == clinicId
                && p.Mobile != null
                && p.Mobile != ""
                && p.Mobile.Length >= 10);

            if (audienceType == MarketingCampaignAudienceTypeEnum.SelectedClassifications)
            {
                // A null classification list becomes empty, so no patient matches, and Launch then
                // throws because there are no recipients.
                var classificationIds = filter.PatientClassificationList ?? new List<int>();
                patientsQuery = patientsQuery.Where(p => p.PatientClassificationId != null && classificationIds.Contains(p.PatientClassificationId.Value));
            }

            // With no inactivity rule and no operation filter, the plain patient list is the
            // audience, and no per-patient aggregates are computed.
            if (!isInactiveAudience && !hasOperationFilter)
            {
                return patientsQuery.Select(p => new AudienceRecipient { PatientId = p.PatientId, FullName = p.FullName, Mobile = p.Mobile });
            }

            var operationList = filter.OperationList;
            var operationCategoryList = filter.OperationCategoryList;

            // Null, zero or negative InactiveMonths falls back to 6.
            var inactiveMonths = filter.InactiveMonths is > 0 ? filter.InactiveMonths.Value : 6;
            // The cutoff is that many months before now, taken at the end of that day. A patient
            // whose last matching procedure fell on that calendar day still counts as inactive.
            var lastVisitTo = DateTimeHelper.ChangeTime(DateTime.UtcNow.AddMonths(-inactiveMonths).Date, 23, 59, 59, 999)!.Value;

            // For each patient, computes the latest date and the summed total of procedure records
            // matching the operation and category lists. An empty or null list matches every
            // record. The nullable casts make a patient with no matching records get a null date
            // and a cost of 0.
            var grouped = patientsQuery
                .Select(p => new
                {
                    p.PatientId,
                    p.FullName,
                    p.Mobile,
                    LastProcedureDate = p.OperationRecord
                        .Where(o => (operationList == null || operationList.Count == 0 || operationList.Contains(o.OperationId))
                            && (operationCategoryList == null || operationCategoryList.Count == 0
                                || (o.Operation.OperationCategoryId != null && operationCategoryList.Contains(o.Operation.OperationCategoryId.Value))))
                        .Max(o => (DateTime?)o.OperationDate),
                    TotalCost = p.OperationRecord
                        .Where(o => (operationList == null || operationList.Count == 0 || operationList.Contains(o.OperationId))
                            && (operationCategoryList == null || operationCategoryList.Count == 0
                                || (o.Operation.OperationCategoryId != null && operationCategoryList.Contains(o.Operation.OperationCategoryId.Value))))
                        .Sum(o => (float?)o.FinalTotal) ?? 0
                });

            if (isInactiveAudience)
            {
                // Inactive means there is no matching procedure at all, or the last one is on or
                // before the cutoff. With an operation filter, the patient must also have matching
                // procedures with a positive total, so only people who had those procedures and
                // did not return are kept.
                grouped = grouped.Where(x => !x.LastProcedureDate.HasValue || x.LastProcedureDate.Value <= lastVisitTo);
                if (hasOperationFilter)
                {
                    grouped = grouped.Where(x => x.TotalCost > 0);
                }
            }
            else if (hasOperationFilter)
            {
                // Keeps patients whose matching procedures add up to more than zero. Records of 0
                // and 150 give 150 and pass. A single zero-cost record is excluded.
                grouped = grouped.Where(x => x.TotalCost > 0);
            }

            // Both paths end in the same shape, so PreviewAudience can count it and Launch can
            // load it.
            return grouped.Select(x => new AudienceRecipient
            {
                PatientId = x.PatientId,
                FullName = x.FullName,
                Mobile = x.Mobile
            });
        }

        private async Task<Dictionary<int, CampaignStats>> GetStatsMap(List<int> campaignIds)
        {
            // Returns early so an empty id list runs no query.
            if (campaignIds.Count == 0) return new Dictionary<int, CampaignStats>();

            var rawStats = await db.MarketingCampaignMessages
                .Where(s => campaignIds.Contains(s.MarketingCampaignId))
                .GroupBy(s => new { s.MarketingCampaignId, s.Status })
                .Select(g => new { g.Key.MarketingCampaignId, g.Key.Status, Count = g.Count() })
                .ToListAsync();

            // Every requested id starts with zero counts, so campaigns without messages still have
            // an entry.
            var result = campaignIds.ToDictionary(id => id, _ => new CampaignStats());
            foreach (var item in rawStats)
            {
                var stats = result[item.MarketingCampaignId];
                // A status value other than these four is not counted in any field.
                switch (item.Status)
                {
                    case MarketingCampaignMessageStatusEnum.Sent:
                        stats.Sent = item.Count;
                        break;
                    case MarketingCampaignMessageStatusEnum.Failed:
                        stats.Failed = item.Count;
                        break;
                    case MarketingCampaignMessageStatusEnum.Pending:
                        stats.Pending = item.Count;
                        break;
                    case MarketingCampaignMessageStatusEnum.Cancelled:
                        stats.Cancelled = item.Count;
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Null stats become all zeros. The stored filter JSON is read back with the same camelCase
        /// options used to write it. CreatedName is null when the creator navigation is not loaded
        /// or not set.
        /// </summary>
        private static MarketingCampaignViewModel MapCampaign(MarketingCampaignModel entity, CampaignStats stats)
        {
            stats ??= new CampaignStats();
            MarketingCampaignAudienceFilter filter = null;
            if (!string.IsNullOrEmpty(entity.AudienceFilterJson))
            {
                filter = JsonSerializer.Deserialize<MarketingCampaignAudienceFilter>(entity.AudienceFilterJson, JsonOptions);
            }

            return new MarketingCampaignViewModel
            {
                MarketingCampaignId = entity.MarketingCampaignId,
                Title = entity.Title,
                MessageBody = entity.MessageBody,
                AudienceType = entity.AudienceType,
                AudienceFilter = filter,
                DelayMinSeconds = entity.DelayMinSeconds,
                DelayMaxSeconds = entity.DelayMaxSeconds,
                Status = entity.Status,
                TotalRecipients = entity.TotalRecipients,
                SentCount = stats.Sent,
                FailedCount = stats.Failed,
                PendingCount = stats.Pending,
                CancelledCount = stats.Cancelled,
                LaunchedAtUtc = entity.LaunchedAtUtc,
                CompletedAtUtc = entity.CompletedAtUtc,
                CreatedDate = entity.CreatedDate,
                CreatedName = entity.Created?.Name
            };
        }

        /// <summary>
        /// Returns false for null, empty or whitespace input, or when the trimmed value has fewer
        /// than 10 characters. Unlike the audience query, it measures the trimmed length.
        /// </summary>
        private static bool HasValidMobile(string mobile)
        {
            if (string.IsNullOrWhiteSpace(mobile)) return false;
            if (mobile.Trim().Length < 10) return false;
            return true;
        }

        private static string NormalizeMobile(string mobile)
        {
            // Trims the value and removes plus signs, then adds "2" in front unless it already
            // starts with one. "+201001234567" becomes "201001234567", and "01001234567" also
            // becomes "201001234567".
            mobile = mobile.Trim().Replace("+", "");
            if (!mobile.StartsWith("2")) mobile = "2" + mobile;
            return mobile;
        }

        /// <summary>
        /// Holds only the fields Launch copies onto each message. Being init-only, it lets EF Core
        /// build it in the query projection.
        /// </summary>
        private sealed class AudienceRecipient
        {
            public int PatientId { get; init; }
            public string FullName { get; init; }
            public string Mobile { get; init; }
        }

        /// <summary>
        /// Per-status message counts for one campaign, zero unless GetStatsMap sets them.
        /// MapCampaign copies them onto the view model.
        /// </summary>
        private sealed class CampaignStats
        {
            public int Sent { get; set; }
            public int Failed { get; set; }
            public int Pending { get; set; }
            public int Cancelled { get; set; }
        }
    }
}
