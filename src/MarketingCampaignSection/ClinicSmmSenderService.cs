/*
 * Stores a clinic's WhatsApp senders, each an instance id paired with an access token, and links
 * them to WhatsApp by QR code through the SMM Control API. The list, read, insert, edit and delete
 * methods work on db.ClinicSmmSenders and filter every lookup by clinicId. The link methods go
 * through a list of candidate tokens in a fixed order: the request's token, then the stored sender
 * token, then the clinic master token from clinic config. They stop as soon as the remote API
 * returns a QR image or a connection. Linking takes three steps: a start or re-link call that
 * returns a QR, repeated check calls while the user scans it, and a complete call that saves only
 * once the state is Connected. Most results pass through HideMasterToken or WithoutMasterToken so
 * that the master token is not echoed back.
 */
using ClinicModel.MarketingCampaignSection;
using HealthyPlusCore.Enums;
using HealthyPlusModel.MarketingCampaignSection;
using HealthyPlusCommonHelper;
using HealthyPlusPost.SMMControl;
using HealthyPlusModel;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Chronicle.Services;
using System.Net.Http;

namespace ClinicService.MarketingCampaignSection;

/// <summary>
/// Gets db, LogError, NextCode and ClinicConfig from BaseCommonHelper. Every ClinicSmmSenders query
/// in this class filters on the clinicId argument, so sender ids and instance ids are only matched
/// within that clinic.
/// </summary>
public class ClinicSmmSenderService : BaseCommonHelper, IClinicSmmSenderService
{
    /// <summary>
    /// Every remote call first creates the named SMMControl client from this factory, once per
    /// method call.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;

    public ClinicSmmSenderService(
        HealthyPlusContext db,
        IExternalApiLoggingService externalLogService,
        IErrorLoggingService errorLogger,
        IHttpContextAccessor httpContextAccessor,
        IHttpClientFactory httpClientFactory)
        : base(db, externalLogService, errorLogger, httpContextAccessor)
    {
        _httpClientFactory = httpClientFactory;
    }
    /// <summary>
    /// Returns the clinic's senders sorted by name, each with a live WhatsApp status. Any exception
    /// is logged and turned into null, so null means failure and an empty list means the clinic has
    /// no senders.
    /// </summary>
    public async Task<List<ClinicSmmSenderViewModel>?> GetAll(int clinicId, string? clinicUserId)
    {
        try
        {
            var senders = await db.ClinicSmmSenders
                .AsNoTracking()
                .Where(s => s.ClinicId == clinicId)
                .OrderBy(s => s.Name)
                .ToListAsync();
            var models = senders.Select(Map).ToList();
            // Enrichment reads each model's AccessToken to choose the token for the status query,
            // so it runs before HideMasterToken blanks any token equal to the master token.
            await EnrichConnectionStatusesAsync(models, clinicId);
            await HideMasterToken(models, clinicId);
            return models;
        }
        catch (Exception ex)
        {
            await LogError(ex, clinicId);
            return null;
        }
    }

    /// <summary>
    /// Single-sender version of GetAll. It returns null both when the sender is not in this clinic
    /// and when anything throws.
    /// </summary>
    public async Task<ClinicSmmSenderViewModel?> RefreshConnectionStatus(int id, int clinicId, string? clinicUserId)
    {
        try
        {
            var sender = await db.ClinicSmmSenders
                .AsNoTracking()
                .FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.ClinicSmmSenderId == id);
            if (sender == null)
                return null;

            var vm = Map(sender);
            await EnrichConnectionStatusesAsync(new List<ClinicSmmSenderViewModel> { vm }, clinicId);
            await HideMasterToken(new List<ClinicSmmSenderViewModel> { vm }, clinicId);
            return vm;
        }
        catch (Exception ex)
        {
            await LogError(ex, id);
            return null;
        }
    }

    /// <summary>
    /// Makes no remote call, so the WhatsApp status fields keep the defaults that Map leaves them
    /// with.
    /// </summary>
    public async Task<ClinicSmmSenderViewModel?> GetById(int id, int clinicId, string? clinicUserId)
    {
        try
        {
            var sender = await db.ClinicSmmSenders
                .AsNoTracking()
                .FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.ClinicSmmSenderId == id);
            if (sender == null)
                return null;

            var vm = Map(sender);
            await HideMasterToken(new List<ClinicSmmSenderViewModel> { vm }, clinicId);
            return vm;
        }
        catch (Exception ex)
        {
            await LogError(ex, id);
            return null;
        }
    }

    /// <summary>
    /// Trims Name, InstanceId and AccessToken before storing them; a null in any of them throws,
    /// and the catch logs it and returns null. Code is drawn per clinic from NextCode.
    /// </summary>
    public async Task<ClinicSmmSenderViewModel?> Insert(ClinicSmmSenderViewModel model, int clinicId, string? clinicUserId)
    {
        try
        {
            var entity = new ClinicSmmSender
            {
                ClinicId = clinicId,
                CreatedId = clinicUserId!,
                CreatedDate = DateTime.UtcNow,
                Code = await NextCode<ClinicSmmSender>(clinicId),
                Name = model.Name.Trim(),
                InstanceId = model.InstanceId.Trim(),
                AccessToken = model.AccessToken.Trim(),
                IsActive = model.IsActive
            };
            await db.ClinicSmmSenders.AddAsync(entity);
            await db.SaveChangesAsync();
            // Mapping runs after SaveChangesAsync, so the view carries any key value EF Core
            // filled in on save.
            var vm = Map(entity);
            await HideMasterToken(new List<ClinicSmmSenderViewModel> { vm }, clinicId);
            return vm;
        }
        catch (Exception ex)
        {
            await LogError(ex, model);
            return null;
        }
    }

    /// <summary>
    /// Loads the entity with tracking, unlike the read methods, so the assignments below are
    /// written by SaveChangesAsync. It returns null if the sender is missing or the save fails.
    /// </summary>
    public async Task<ClinicSmmSenderViewModel?> Edit(ClinicSmmSenderViewModel model, int clinicId, string? clinicUserId)
    {
        try
        {
            var entity = await db.ClinicSmmSenders
                .FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.ClinicSmmSenderId == model.ClinicSmmSenderId);
            if (entity == null)
                return null;

            entity.Name = model.Name.Trim();
            entity.InstanceId = model.InstanceId.Trim();
            // A blank AccessToken keeps the stored one. A client that received an empty token from
            // HideMasterToken can therefore send the model back without wiping the stored master
            // token.
            if (!string.IsNullOrWhiteSpace(model.AccessToken))
                entity.AccessToken = model.AccessToken.Trim();
            entity.IsActive = model.IsActive;
            entity.ModifiedId = clinicUserId!;
            entity.ModifiedDate = DateTime.UtcNow;

            await db.SaveChangesAsync();
            var vm = Map(entity);
            await HideMasterToken(new List<ClinicSmmSenderViewModel> { vm }, clinicId);
            return vm;
        }
        catch (Exception ex)
        {
            await LogError(ex, model);
            return null;
        }
    }

    /// <summary>
    /// Returns false when the sender is not found. Unlike the read methods it rethrows after
    /// logging, so the in-use message below reaches the caller.
    /// </summary>
    public async Task<bool> Delete(int id, int clinicId, string? clinicUserId)
    {
        try
        {
            var entity = await db.ClinicSmmSenders
                .FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.ClinicSmmSenderId == id);
            if (entity == null)
                return false;

            // These two reference checks match on the sender id alone; a match in either table
            // blocks the delete.
            var usedInCampaigns = await db.MarketingCampaignSenders
                .AnyAsync(x => x.ClinicSmmSenderId == id);
            var usedInMessages = await db.MarketingCampaignMessages
                .AnyAsync(x => x.ClinicSmmSenderId == id);
            if (usedInCampaigns || usedInMessages)
                throw new Exception("Cannot delete this sender because it is used in marketing campaigns. Remove it from campaigns first, or deactivate it instead.");

            db.ClinicSmmSenders.Remove(entity);
            await db.SaveChangesAsync();
            return true;
        }
        catch (Exception ex)
        {
            await LogError(ex, id);
            throw;
        }
    }

    /// <summary>
    /// Has two paths. With both InstanceId and AccessToken supplied, it asks for a QR on that
    /// existing instance and echoes the trimmed token back. Otherwise it needs the clinic master
    /// token: it creates a fresh instance, requests its QR, and returns AccessToken as null so the
    /// client never holds the master token. Nothing is saved here; CompleteWhatsAppLink does that.
    /// </summary>
    public async Task<SmmWhatsAppLinkViewModel> StartWhatsAppLink(SmmWhatsAppLinkStartModel model, int clinicId, string? clinicUserId)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(model.Name))
                throw new Exception("Sender name is required.");

            var http = _httpClientFactory.CreateClient(HttpClientRequestLogTypeEnum.SMMControl);

            if (!string.IsNullOrWhiteSpace(model.InstanceId) && !string.IsNullOrWhiteSpace(model.AccessToken))
            {
                var instanceId = model.InstanceId.Trim();
                var token = model.AccessToken.Trim();
                var existingQr = await SMMControlApiClient.EnsureQrCodeAsync(http, instanceId, token);
                // Success means either Connected, where no QR is needed, or a non-blank QR image.
                // Anything else throws, with a credential hint added to the remote message.
                if (existingQr.State != SMMControlLinkState.Connected &&
                    string.IsNullOrWhiteSpace(existingQr.QrCodeBase64))
                    throw new Exception(FormatSmmCredentialError(existingQr.Message));

                return new SmmWhatsAppLinkViewModel
                {
                    InstanceId = instanceId,
                    QrCodeBase64 = existingQr.QrCodeBase64,
                    Status = MapStatus(existingQr.State),
                    Message = existingQr.Message,
                    AccessToken = token
                };
            }

            // This path is only reached without a usable instance/token pair, and then a master
            // token is required.
            var masterToken = await TryGetMasterAccessToken(clinicId);
            if (string.IsNullOrWhiteSpace(masterToken))
                throw new Exception("Enter Instance ID and Access Token from SMM Control, then click Link WhatsApp via QR.");

            var created = await SMMControlApiClient.CreateInstanceAsync(http, masterToken);
            var qr = await SMMControlApiClient.EnsureQrCodeAsync(http, created.InstanceId, masterToken);
            // Unlike the branch above, this raises the remote message as-is or a generic text,
            // without the credential hint.
            if (qr.State != SMMControlLinkState.Connected && string.IsNullOrWhiteSpace(qr.QrCodeBase64))
                throw new Exception(qr.Message ?? "Unable to load WhatsApp QR code. Please try again.");

            return new SmmWhatsAppLinkViewModel
            {
                InstanceId = created.InstanceId,
                QrCodeBase64 = qr.QrCodeBase64,
                Status = MapStatus(qr.State),
                Message = qr.Message,
                AccessToken = null
            };
        }
        catch (Exception ex)
        {
            await LogError(ex, model);
            throw;
        }
    }

    /// <summary>
    /// Works in two phases. First it tries each candidate token against the given instance. If none
    /// succeeds, it creates a new instance with each token in turn and returns the first that
    /// yields a QR or a connection. The new InstanceId goes back to the client but is not written
    /// to the database here.
    /// </summary>
    public async Task<SmmWhatsAppLinkViewModel> RefreshWhatsAppQr(string instanceId, int clinicId, string? clinicUserId)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(instanceId))
                throw new Exception("Instance id is required.");

            var sender = await db.ClinicSmmSenders
                .AsNoTracking()
                .FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.InstanceId == instanceId);
            // sender is null while the instance has not been saved yet; the candidates are then
            // only the master token, and BuildTokenCandidates throws if none is configured.
            var tokens = await BuildTokenCandidates(clinicId, sender?.AccessToken);
            var http = _httpClientFactory.CreateClient(HttpClientRequestLogTypeEnum.SMMControl);

            SMMControlQrCodeResult? lastQr = null;
            string? workingToken = null;

            // Example: candidates are [stored, master]. The stored token gets the reply "Invalid
            // token", which matches the credential check, so the loop moves on. The master token
            // gets WaitingForQr with an image, so workingToken becomes master and the returned
            // AccessToken is null via WithoutMasterToken.
            foreach (var token in tokens)
            {
                lastQr = await SMMControlApiClient.EnsureQrCodeAsync(http, instanceId, token);
                if (lastQr.State == SMMControlLinkState.Connected)
                {
                    workingToken = token;
                    break;
                }
                if (lastQr.State == SMMControlLinkState.WaitingForQr && !string.IsNullOrWhiteSpace(lastQr.QrCodeBase64))
                {
                    workingToken = token;
                    break;
                }

                // A failure that does not read like a credential problem ends the loop, because
                // another token would hit the same error.
                if (!IsInvalidCredentialMessage(lastQr.Message))
                    break;
            }

            // Fallback to creating an instance runs when the first phase found no token, or when
            // its last reply had neither a connection nor a QR image.
            if (workingToken == null || lastQr == null ||
                (lastQr.State != SMMControlLinkState.Connected && string.IsNullOrWhiteSpace(lastQr.QrCodeBase64)))
            {
                foreach (var token in tokens)
                {
                    try
                    {
                        var created = await SMMControlApiClient.CreateInstanceAsync(http, token);
                        var qr = await SMMControlApiClient.EnsureQrCodeAsync(http, created.InstanceId, token);
                        if (qr.State == SMMControlLinkState.Connected || !string.IsNullOrWhiteSpace(qr.QrCodeBase64))
                        {
                            return new SmmWhatsAppLinkViewModel
                            {
                                InstanceId = created.InstanceId,
                                QrCodeBase64 = qr.QrCodeBase64,
                                Status = MapStatus(qr.State),
                                Message = qr.Message,
                                AccessToken = await WithoutMasterToken(token, clinicId)
                            };
                        }
                    }
                    catch
                    {
                        // try next candidate
                    }
                }

                // The message reported comes from the first phase, not from the failed creation
                // attempts.
                throw new Exception(FormatSmmCredentialError(lastQr?.Message));
            }

            return new SmmWhatsAppLinkViewModel
            {
                InstanceId = instanceId,
                QrCodeBase64 = lastQr.QrCodeBase64,
                Status = MapStatus(lastQr.State),
                Message = lastQr.Message,
                AccessToken = await WithoutMasterToken(workingToken, clinicId)
            };
        }
        catch (Exception ex)
        {
            await LogError(ex, instanceId);
            throw;
        }
    }

    /// <summary>
    /// The polling call made while the user scans. It uses GetQrCodeAsync instead of
    /// EnsureQrCodeAsync and never creates an instance. Candidate order is the request token, then
    /// the stored token, then the master token.
    /// </summary>
    public async Task<SmmWhatsAppLinkViewModel> CheckWhatsAppLink(SmmWhatsAppLinkStatusModel model, int clinicId, string? clinicUserId)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(model.InstanceId))
                throw new Exception("Instance id is required.");

            var sender = await db.ClinicSmmSenders
                .AsNoTracking()
                .FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.InstanceId == model.InstanceId);
            var tokens = await BuildTokenCandidates(clinicId, sender?.AccessToken, model.AccessToken);
            var http = _httpClientFactory.CreateClient(HttpClientRequestLogTypeEnum.SMMControl);
            SMMControlQrCodeResult? qr = null;
            string? workingToken = null;

            foreach (var token in tokens)
            {
                qr = await SMMControlApiClient.GetQrCodeAsync(http, model.InstanceId, token);
                if (qr.State == SMMControlLinkState.Connected)
                {
                    workingToken = token;
                    break;
                }
                if (qr.State == SMMControlLinkState.WaitingForQr &&
                    !string.IsNullOrWhiteSpace(qr.QrCodeBase64))
                {
                    workingToken = token;
                    break;
                }

                // Same stop rule as RefreshWhatsAppQr: only credential-style messages move on to
                // the next token.
                if (!IsInvalidCredentialMessage(qr.Message))
                    break;
            }

            // A failed poll still returns a view; its status is "error" unless the last reply was
            // WaitingForQr or Connected.
            return new SmmWhatsAppLinkViewModel
            {
                InstanceId = model.InstanceId,
                QrCodeBase64 = qr?.QrCodeBase64,
                Status = MapStatus(qr?.State ?? SMMControlLinkState.Unknown),
                Message = qr?.Message,
                AccessToken = await WithoutMasterToken(workingToken ?? tokens.FirstOrDefault(), clinicId)
            };
        }
        catch (Exception ex)
        {
            await LogError(ex, model);
            throw;
        }
    }

    /// <summary>
    /// Saves a new sender once the instance reports Connected. The candidates skip any stored
    /// sender token and use only the request token and the master token, so the master token itself
    /// may be saved as the sender's AccessToken. A GetLinkStateAsync exception aborts the loop
    /// instead of moving on to the next token.
    /// </summary>
    public async Task<ClinicSmmSenderViewModel> CompleteWhatsAppLink(SmmWhatsAppLinkStatusModel model, int clinicId, string? clinicUserId)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(model.Name) || string.IsNullOrWhiteSpace(model.InstanceId))
                throw new Exception("Sender name and instance id are required.");

            var tokens = await BuildTokenCandidates(clinicId, null, model.AccessToken);
            var http = _httpClientFactory.CreateClient(HttpClientRequestLogTypeEnum.SMMControl);

            string? workingToken = null;
            foreach (var token in tokens)
            {
                var state = await SMMControlApiClient.GetLinkStateAsync(http, model.InstanceId, token);
                if (state == SMMControlLinkState.Connected)
                {
                    workingToken = token;
                    break;
                }
            }

            if (workingToken == null)
                throw new Exception("WhatsApp is not connected yet. Scan the QR code from your phone first.");

            var accessToken = workingToken;

            // Insert logs and returns null on failure, and that null is passed back unchanged.
            return await Insert(new ClinicSmmSenderViewModel
            {
                Name = model.Name.Trim(),
                InstanceId = model.InstanceId.Trim(),
                AccessToken = accessToken,
                IsActive = true
            }, clinicId, clinicUserId);
        }
        catch (Exception ex)
        {
            await LogError(ex, model);
            throw;
        }
    }

    /// <summary>
    /// Re-links an existing sender. It follows the same two phases as RefreshWhatsAppQr: a QR on
    /// the stored instance, then new instances. It also writes the working token, and any new
    /// instance id, to the sender before the user scans.
    /// </summary>
    public async Task<SmmWhatsAppLinkViewModel> RelinkWhatsApp(SmmWhatsAppRelinkModel model, int clinicId, string? clinicUserId)
    {
        try
        {
            var sender = await db.ClinicSmmSenders
                .FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.ClinicSmmSenderId == model.ClinicSmmSenderId);
            if (sender == null)
                throw new Exception("Sender not found.");

            // Order is the request token, then the stored token, then the master token; duplicates
            // are dropped, so a request that resends the stored token tries it only once.
            var tokens = await BuildTokenCandidates(clinicId, sender.AccessToken, model.AccessToken);
            var http = _httpClientFactory.CreateClient(HttpClientRequestLogTypeEnum.SMMControl);

            SMMControlQrCodeResult? lastQr = null;
            string? workingToken = null;
            string? instanceId = sender.InstanceId;

            foreach (var token in tokens)
            {
                var qr = await SMMControlApiClient.EnsureQrCodeAsync(http, sender.InstanceId, token);
                lastQr = qr;
                if (qr.State == SMMControlLinkState.Connected)
                {
                    workingToken = token;
                    break;
                }
                if (qr.State == SMMControlLinkState.WaitingForQr && !string.IsNullOrWhiteSpace(qr.QrCodeBase64))
                {
                    workingToken = token;
                    break;
                }

                if (!IsInvalidCredentialMessage(qr.Message))
                    break;
            }

            if (workingToken == null || lastQr == null ||
                (lastQr.State != SMMControlLinkState.Connected && string.IsNullOrWhiteSpace(lastQr.QrCodeBase64)))
            {
                foreach (var token in tokens)
                {
                    try
                    {
                        var created = await SMMControlApiClient.CreateInstanceAsync(http, token);
                        var qr = await SMMControlApiClient.EnsureQrCodeAsync(http, created.InstanceId, token);
                        // lastQr is updated on every creation attempt, so the check below judges
                        // the newest reply, not the first-phase one.
                        lastQr = qr;
                        if (qr.State == SMMControlLinkState.Connected || !string.IsNullOrWhiteSpace(qr.QrCodeBase64))
                        {
                            workingToken = token;
                            instanceId = created.InstanceId;
                            break;
                        }
                    }
                    catch
                    {
                        // try next candidate
                    }
                }
            }

            if (workingToken == null || lastQr == null ||
                (lastQr.State != SMMControlLinkState.Connected && string.IsNullOrWhiteSpace(lastQr.QrCodeBase64)))
            {
                throw new Exception(
                    FormatSmmCredentialError(lastQr?.Message)
                    ?? "Unable to load WhatsApp QR. Edit the sender and paste Instance ID + Access Token from SMM Control, then try Re-link again.");
            }

            // The saved token may be the master token; list and detail reads then return it
            // blanked by HideMasterToken.
            sender.AccessToken = workingToken;
            // The comparison ignores case, so an instance id that differs only in case is not
            // rewritten.
            if (!string.Equals(sender.InstanceId, instanceId, StringComparison.OrdinalIgnoreCase))
                sender.InstanceId = instanceId;

            sender.ModifiedId = clinicUserId!;
            sender.ModifiedDate = DateTime.UtcNow;
            await db.SaveChangesAsync();

            return new SmmWhatsAppLinkViewModel
            {
                InstanceId = instanceId,
                QrCodeBase64 = lastQr.QrCodeBase64,
                Status = MapStatus(lastQr.State),
                Message = lastQr.Message,
                AccessToken = await WithoutMasterToken(workingToken, clinicId)
            };
        }
        catch (Exception ex)
        {
            await LogError(ex, model);
            throw;
        }
    }

    /// <summary>
    /// Finishes a re-link. It uses the instance id from the request if one is given, otherwise the
    /// stored one, and needs some candidate to report Connected. It then saves the instance id and
    /// token and sets the sender active again, even if it was switched off.
    /// </summary>
    public async Task<ClinicSmmSenderViewModel> CompleteWhatsAppRelink(SmmWhatsAppRelinkModel model, int clinicId, string? clinicUserId)
    {
        try
        {
            var entity = await db.ClinicSmmSenders
                .FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.ClinicSmmSenderId == model.ClinicSmmSenderId);
            if (entity == null)
                throw new Exception("Sender not found.");

            var instanceId = string.IsNullOrWhiteSpace(model.InstanceId)
                ? entity.InstanceId
                : model.InstanceId.Trim();

            var tokens = await BuildTokenCandidates(clinicId, entity.AccessToken, model.AccessToken);
            var http = _httpClientFactory.CreateClient(HttpClientRequestLogTypeEnum.SMMControl);
            string? workingToken = null;

            foreach (var token in tokens)
            {
                var state = await SMMControlApiClient.GetLinkStateAsync(http, instanceId, token);
                if (state == SMMControlLinkState.Connected)
                {
                    workingToken = token;
                    break;
                }
            }

            if (workingToken == null)
                throw new Exception("WhatsApp is not connected yet. Scan the QR code from your phone first.");

            entity.InstanceId = instanceId;
            entity.AccessToken = workingToken;
            entity.IsActive = true;
            entity.ModifiedId = clinicUserId!;
            entity.ModifiedDate = DateTime.UtcNow;
            await db.SaveChangesAsync();

            var vm = Map(entity);
            await HideMasterToken(new List<ClinicSmmSenderViewModel> { vm }, clinicId);
            return vm;
        }
        catch (Exception ex)
        {
            await LogError(ex, model);
            throw;
        }
    }

    /// <summary>
    /// Failures are logged and return an empty RatingStatsResult instead of null or an exception.
    /// </summary>
    public async Task<RatingStatsResult> GetRatingStats(int clinicId, string? clinicUserId)
    {
        try
        {
            var (baseUrl, token) = await GetRatingApiContext(clinicId);
            var http = _httpClientFactory.CreateClient(HttpClientRequestLogTypeEnum.SMMControl);

            return await WhatsAppSenderApiClient.GetRatingStatsAsync(http, baseUrl, token);
        }
        catch (Exception ex)
        {
            await LogError(ex, clinicId);
            return new RatingStatsResult();
        }
    }

    /// <summary>
    /// Failures are logged and return an empty list, the same as when there are no ratings.
    /// </summary>
    public async Task<List<RatingItemResult>> GetRatings(int clinicId, string? clinicUserId)
    {
        try
        {
            var (baseUrl, token) = await GetRatingApiContext(clinicId);
            var http = _httpClientFactory.CreateClient(HttpClientRequestLogTypeEnum.SMMControl);

            return await WhatsAppSenderApiClient.GetRatingsAsync(http, baseUrl, token, 300);
        }
        catch (Exception ex)
        {
            await LogError(ex, clinicId);
            return new List<RatingItemResult>();
        }
    }

    /// <summary>
    /// The base URL comes from the Marketing config, or from ThirdPartyAPIs when the Marketing
    /// value is blank. The token comes from the active sender with the lowest id, or from the
    /// master token when that sender has none. For example, active senders 7 (blank token) and 9
    /// (token "t9") give the master token, because sender 7 is picked first. GetMasterAccessToken
    /// throws when nothing is configured, and the rating callers catch that.
    /// </summary>
    private async Task<(string? BaseUrl, string? AccessToken)> GetRatingApiContext(int clinicId)
    {
        var marketing = await ClinicConfig<HealthyPlusCore.Models.ClinicSection.ClinicConfig.MarketingConfig>(clinicId,
            HealthyPlusCore.Enums.ClinicConfigTypeEnum.Marketing);
        var thirdParty = await ClinicConfig<HealthyPlusCore.Models.ClinicSection.ClinicConfig.ThirdPartyConfig>(clinicId,
            HealthyPlusCore.Enums.ClinicConfigTypeEnum.ThirdPartyAPIs);

        var baseUrl = string.IsNullOrWhiteSpace(marketing?.SenderApiBaseUrl)
            ? thirdParty?.SenderApiBaseUrl
            : marketing.SenderApiBaseUrl;

        var sender = await db.ClinicSmmSenders
            .AsNoTracking()
            .Where(s => s.ClinicId == clinicId && s.IsActive)
            .OrderBy(s => s.ClinicSmmSenderId)
            .FirstOrDefaultAsync();

        var accessToken = !string.IsNullOrWhiteSpace(sender?.AccessToken)
            ? sender.AccessToken
            : await GetMasterAccessToken(clinicId);

        return (baseUrl, accessToken);
    }

    /// <summary>
    /// Marketing config wins over ThirdPartyAPIs. A blank result becomes null and anything else is
    /// trimmed, so comparisons against it elsewhere can be exact ordinal matches. Each call queries
    /// ClinicConfig again.
    /// </summary>
    private async Task<string?> TryGetMasterAccessToken(int clinicId)
    {
        var marketing = await ClinicConfig<HealthyPlusCore.Models.ClinicSection.ClinicConfig.MarketingConfig>(clinicId,
            HealthyPlusCore.Enums.ClinicConfigTypeEnum.Marketing);
        var thirdParty = await ClinicConfig<HealthyPlusCore.Models.ClinicSection.ClinicConfig.ThirdPartyConfig>(clinicId,
            HealthyPlusCore.Enums.ClinicConfigTypeEnum.ThirdPartyAPIs);
        var token = string.IsNullOrWhiteSpace(marketing?.SMMControlAccessToken)
            ? thirdParty?.SMMControlAccessToken
            : marketing.SMMControlAccessToken;
        return string.IsNullOrWhiteSpace(token) ? null : token.Trim();
    }

    /// <summary>
    /// Version of TryGetMasterAccessToken that throws instead of returning null.
    /// </summary>
    private async Task<string> GetMasterAccessToken(int clinicId)
    {
        var token = await TryGetMasterAccessToken(clinicId);
        if (string.IsNullOrWhiteSpace(token))
            throw new Exception(
                "Access Token is missing. Edit the sender and paste Instance ID + Access Token (رمز وصول) from SMM Control, or set SMM Control Access Token in Manager → Marketing.");
        return token;
    }

    /// <summary>
    /// Builds the ordered list the link methods loop over: the request token, the stored sender
    /// token, then the master token. Each is trimmed, blanks are skipped and exact duplicates are
    /// dropped. Example: " abc ", "abc" and "xyz" give ["abc", "xyz"]. It throws when the list
    /// would be empty, so callers' loops always run at least once.
    /// </summary>
    private async Task<List<string>> BuildTokenCandidates(int clinicId, string? senderToken, string? overrideToken = null)
    {
        var list = new List<string>();
        void Add(string? t)
        {
            t = t?.Trim();
            if (!string.IsNullOrWhiteSpace(t) && !list.Contains(t, StringComparer.Ordinal))
                list.Add(t);
        }

        Add(overrideToken);
        Add(senderToken);
        Add(await TryGetMasterAccessToken(clinicId));

        if (list.Count == 0)
            throw new Exception(
                "Access Token is missing. Edit the sender and paste Access Token (رمز وصول) + Instance ID from SMM Control, then try Re-link again.");

        return list;
    }

    /// <summary>
    /// Matches by lower-cased substring against six fragments: three English and three Arabic. The
    /// match is broad, since any message containing "token" or "instance" counts; for example,
    /// "Instance not found" returns true.
    /// </summary>
    private static bool IsInvalidCredentialMessage(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return false;
        var m = message.ToLowerInvariant();
        return m.Contains("invalid") || m.Contains("غير صالح") || m.Contains("التوكين") ||
               m.Contains("المثيل") || m.Contains("token") || m.Contains("instance");
    }

    /// <summary>
    /// Has three outcomes: a default credential message for a blank input, the input plus a
    /// copy-and-paste hint when it looks like a credential error, and otherwise the input
    /// unchanged.
    /// </summary>
    private static string FormatSmmCredentialError(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return "Invalid Access Token or Instance ID. Copy both from SMM Control WhatsApp profile, edit the sender, save, then re-link.";
        if (IsInvalidCredentialMessage(message))
            return $"{message} — Copy Access Token (رمز وصول) and Instance ID (معرف المثيل) from SMM Control, edit this sender and paste them, then try Re-link again.";
        return message;
    }

    /// <summary>
    /// A stored token wins, trimmed; otherwise the master token is used, which throws if it is
    /// missing.
    /// </summary>
    private async Task<string> ResolveAccessTokenForSender(int clinicId, string? senderAccessToken)
    {
        if (!string.IsNullOrWhiteSpace(senderAccessToken))
            return senderAccessToken.Trim();

        return await GetMasterAccessToken(clinicId);
    }

    /// <summary>
    /// Finds the sender by exact instance id within the clinic; with no match it falls back to the
    /// master token.
    /// </summary>
    private async Task<string> ResolveAccessTokenForInstance(int clinicId, string instanceId)
    {
        var sender = await db.ClinicSmmSenders
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.InstanceId == instanceId);
        return await ResolveAccessTokenForSender(clinicId, sender?.AccessToken);
    }

    /// <summary>
    /// Link-flow status; anything other than waiting or connected reads as "error".
    /// </summary>
    private static string MapStatus(SMMControlLinkState state) => state switch
    {
        SMMControlLinkState.WaitingForQr => "waiting",
        SMMControlLinkState.Connected => "connected",
        _ => "error"
    };

    /// <summary>
    /// Same mapping as MapStatus except that the fallback is "disconnected"; this one feeds the
    /// sender list.
    /// </summary>
    private static string MapConnectionStatus(SMMControlLinkState state) => state switch
    {
        SMMControlLinkState.Connected => "connected",
        SMMControlLinkState.WaitingForQr => "waiting",
        _ => "disconnected"
    };

    /// <summary>
    /// Sets status and message on each model, with one sequential remote call per sender. The
    /// master token is read once and used for senders with no token of their own. Each sender has
    /// its own try/catch, so one failing instance shows "disconnected" with the exception text and
    /// the rest of the list still loads.
    /// </summary>
    private async Task EnrichConnectionStatusesAsync(List<ClinicSmmSenderViewModel> senders, int clinicId)
    {
        if (senders.Count == 0)
            return;

        var masterToken = await TryGetMasterAccessToken(clinicId);
        var http = _httpClientFactory.CreateClient(HttpClientRequestLogTypeEnum.SMMControl);

        foreach (var sender in senders)
        {
            try
            {
                var token = !string.IsNullOrWhiteSpace(sender.AccessToken) ? sender.AccessToken.Trim() : masterToken;
                if (string.IsNullOrWhiteSpace(token))
                {
                    sender.WhatsAppConnectionStatus = "unknown";
                    sender.WhatsAppConnectionMessage = "Access Token is missing. Edit the sender and paste Access Token from SMM Control.";
                    continue;
                }

                var state = await SMMControlApiClient.GetLinkStateAsync(http, sender.InstanceId, token);
                sender.WhatsAppConnectionStatus = MapConnectionStatus(state);
                sender.WhatsAppConnectionMessage = state switch
                {
                    SMMControlLinkState.Connected => "WhatsApp is connected.",
                    SMMControlLinkState.WaitingForQr => "Waiting for QR scan.",
                    _ => "WhatsApp is disconnected. Re-link via QR."
                };
            }
            catch (Exception ex)
            {
                sender.WhatsAppConnectionStatus = "disconnected";
                sender.WhatsAppConnectionMessage = ex.Message;
            }
        }
    }

    /// <summary>
    /// Returns null when the token equals the master token after trimming, and otherwise returns
    /// the token untrimmed; blank input comes back as-is. Link views use this null, while
    /// HideMasterToken writes an empty string instead.
    /// </summary>
    private async Task<string?> WithoutMasterToken(string? token, int clinicId)
    {
        if (string.IsNullOrWhiteSpace(token))
            return token;
        var masterToken = await TryGetMasterAccessToken(clinicId);
        return masterToken != null && string.Equals(token.Trim(), masterToken, StringComparison.Ordinal)
            ? null
            : token;
    }

    /// <summary>
    /// Does nothing when no master token is configured. Otherwise it blanks, in place, every model
    /// token that equals the master token after trimming.
    /// </summary>
    private async Task HideMasterToken(List<ClinicSmmSenderViewModel> models, int clinicId)
    {
        var masterToken = await TryGetMasterAccessToken(clinicId);
        if (masterToken == null)
            return;
        foreach (var m in models)
        {
            if (m.AccessToken != null && string.Equals(m.AccessToken.Trim(), masterToken, StringComparison.Ordinal))
                m.AccessToken = string.Empty;
        }
    }

    /// <summary>
    /// Copies only the stored columns; the WhatsApp status fields stay unset until
    /// EnrichConnectionStatusesAsync runs.
    /// </summary>
    private static ClinicSmmSenderViewModel Map(ClinicSmmSender entity)
    {
        return new ClinicSmmSenderViewModel
        {
            ClinicSmmSenderId = entity.ClinicSmmSenderId,
            Name = entity.Name,
            InstanceId = entity.InstanceId,
            AccessToken = entity.AccessToken,
            IsActive = entity.IsActive
        };
    }
}
