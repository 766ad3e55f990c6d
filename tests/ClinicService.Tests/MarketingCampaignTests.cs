/*
 * Tests messaging and marketing against an SmmControlServer run in the test process. It covers
 * linking sender numbers by QR scan, ratings, single messages, and bulk campaigns that a
 * background pass sends one due message at a time. Each test starts its own server and a fixture
 * whose HTTP settings point at it, and the clinic config stores the master token "master". The
 * server's State lets a test simulate phone scans, ratings and other accounts, and records every
 * message sent.
 */
using System.Text.Json;
using ClinicModel.MarketingCampaignSection;
using ClinicService.MarketingCampaignSection;
using HealthyPlusCommonHelper;
using HealthyPlusCore.Enums;
using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Models.ClinicSection.ClinicConfig;
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.PatientSection;
using HealthyPlusPost.SMMControl;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SmmControl;

namespace ClinicService.Tests;

/// <summary>
/// The marketing jobs against the SMM Control stand-in, started on a free loopback port; the
/// clinic's master token is "master".
/// </summary>
public class MarketingCampaignTests : IAsyncLifetime
{
    private const int Clinic = ClinicFixture.ClinicId;
    private const string User = ClinicFixture.UserId;
    private SmmControlServer smm = null!;
    private ClinicFixture f = null!;

    /// <summary>
    /// xUnit runs this before each test. Port 0 lets the operating system choose a free port, and
    /// the server's Url is then passed to the fixture's settings and to the clinic's sender API
    /// config.
    /// </summary>
    public async Task InitializeAsync()
    {
        smm = await SmmControlServer.StartAsync(0);
        f = new ClinicFixture(s => s.Configure<SMMControlSettings>(o => o.BaseUrl = smm.Url));
        f.Seed(new ClinicConfig { ClinicId = Clinic, ConfigId = ClinicConfigTypeEnum.Marketing, ConfigJson = JsonSerializer.Serialize(new MarketingConfig { SMMControlAccessToken = "master" }) },
            new ClinicConfig { ClinicId = Clinic, ConfigId = ClinicConfigTypeEnum.ThirdPartyAPIs, ConfigJson = JsonSerializer.Serialize(new ThirdPartyConfig { SenderApiBaseUrl = smm.Url }) });
    }

    /// <summary>
    /// Runs after each test. The fixture is disposed first, then the server.
    /// </summary>
    public async Task DisposeAsync()
    {
        f.Dispose();
        await smm.DisposeAsync();
    }

    /// <summary>Links a new number under the master token: start, the phone's scan, complete.</summary>
    private async Task<ClinicSmmSenderViewModel> LinkedSender(string name)
    {
        // Start returns an instance id, the scan on the server's State marks it connected, and
        // Complete saves the sender.
        var senders = f.Get<IClinicSmmSenderService>();
        var link = await senders.StartWhatsAppLink(new SmmWhatsAppLinkStartModel { Name = name }, Clinic, User);
        Assert.True(smm.State.Scan(link.InstanceId!));
        return await senders.CompleteWhatsAppLink(new SmmWhatsAppLinkStatusModel { Name = name, InstanceId = link.InstanceId! }, Clinic, User);
    }

    [Fact]
    public async Task NumberIsLinkedByQrAndTheListShowsEachSendersState()
    {
        var senders = f.Get<IClinicSmmSenderService>();
        var link = await senders.StartWhatsAppLink(new SmmWhatsAppLinkStartModel { Name = "Front desk" }, Clinic, User);
        Assert.Equal("waiting", link.Status);
        Assert.False(string.IsNullOrEmpty(link.QrCodeBase64));
        // The link starts as waiting, with a QR code to scan and no access token yet.
        Assert.Null(link.AccessToken);

        var pending = new SmmWhatsAppLinkStatusModel { Name = "Front desk", InstanceId = link.InstanceId! };
        // Completing before the phone has scanned is refused with a "not connected yet" error, and
        // the status check still shows waiting.
        var ex = await Assert.ThrowsAnyAsync<Exception>(() => senders.CompleteWhatsAppLink(pending, Clinic, User));
        Assert.Contains("not connected yet", ex.Message);
        Assert.Equal("waiting", (await senders.CheckWhatsAppLink(pending, Clinic, User)).Status);

        smm.State.Scan(link.InstanceId!);
        var saved = await senders.CompleteWhatsAppLink(pending, Clinic, User);
        // The returned model hides the token as an empty string, while the stored sender keeps the
        // master token.
        Assert.Equal("", saved.AccessToken); // the master token is not shown
        Assert.Equal("master", (await f.Db.ClinicSmmSenders.SingleAsync()).AccessToken);

        // A number whose link was started but never scanned shows as waiting.
        var unscanned = await senders.StartWhatsAppLink(new SmmWhatsAppLinkStartModel { Name = "Back office" }, Clinic, User);
        // The sender is inserted straight away with an instance that was never scanned, so its
        // reported state is waiting.
        await senders.Insert(new ClinicSmmSenderViewModel { Name = "Back office", InstanceId = unscanned.InstanceId!, AccessToken = "master", IsActive = true }, Clinic, User);

        var list = await senders.GetAll(Clinic, User);
        // The expected order lists the later-added "Back office" first. Each sender shows the
        // state the server reports for its instance.
        Assert.Equal(new[] { ("Back office", "waiting"), ("Front desk", "connected") }, list.Select(s => (s.Name, s.WhatsAppConnectionStatus!)));
        Assert.Equal("connected", (await senders.RefreshConnectionStatus(saved.ClinicSmmSenderId, Clinic, User)).WhatsAppConnectionStatus);
    }

    [Fact]
    public async Task RelinkMovesASenderWithABadInstanceToANewOne()
    {
        var senders = f.Get<IClinicSmmSenderService>();
        var sender = await senders.Insert(new ClinicSmmSenderViewModel { Name = "Old", InstanceId = "gone", AccessToken = "master", IsActive = false }, Clinic, User);
        // The instance "gone" is unknown to the server, so it reports disconnected.
        Assert.Equal("disconnected", (await senders.RefreshConnectionStatus(sender.ClinicSmmSenderId, Clinic, User)).WhatsAppConnectionStatus);

        var relink = await senders.RelinkWhatsApp(new SmmWhatsAppRelinkModel { ClinicSmmSenderId = sender.ClinicSmmSenderId }, Clinic, User);
        // Relinking creates a new instance that waits for a scan. Completing it moves the sender
        // to that instance and makes it active.
        Assert.NotEqual("gone", relink.InstanceId);
        Assert.Equal("waiting", relink.Status);

        smm.State.Scan(relink.InstanceId!);
        var done = await senders.CompleteWhatsAppRelink(new SmmWhatsAppRelinkModel { ClinicSmmSenderId = sender.ClinicSmmSenderId }, Clinic, User);
        Assert.True(done.IsActive);
        Assert.Equal(relink.InstanceId, done.InstanceId);
    }

    [Fact]
    public async Task RatingsAreThoseOfTheClinicsAccount()
    {
        var sender = await LinkedSender("Front desk");
        smm.State.Rate(sender.InstanceId, "201000000001", 5, "great");
        smm.State.Rate(sender.InstanceId, "201000000002", 2, null);
        // The last rating is on an instance created under another token, so it is left out. Only 5
        // and 2 count, which gives 2 ratings with an average of 3.5.
        smm.State.Rate(smm.State.CreateInstance("another-clinic"), "201000000003", 1, null);

        var senders = f.Get<IClinicSmmSenderService>();
        var stats = await senders.GetRatingStats(Clinic, User);
        Assert.Equal((2, 3.5), (stats.Total, stats.Average));
        Assert.Equal(new[] { 2, 5 }, (await senders.GetRatings(Clinic, User)).Select(r => r.Rating).OrderBy(r => r));
    }

    [Fact] // messaging
    public async Task MessageGoesOnlyFromALinkedInstance()
    {
        var sender = await LinkedSender("Front desk");
        // This instance exists under the master token but was never linked as a sender.
        var unlinked = smm.State.CreateInstance("master");
        var helper = f.Get<IMessageHelper>();

        // A message goes out only when the instance is the linked sender's and the token is the
        // clinic's. An unlinked instance, or the right instance with another token, returns false.
        Assert.True(await helper.Message(HealthyPlusPostTypeEnum.SmartClinic, "Hello", null, "201000000001", Clinic, User,
            new MessagingCredentialsConfig { SMMControlAccessToken = "master", SMMControlInstanceId = sender.InstanceId }));
        Assert.False(await helper.Message(HealthyPlusPostTypeEnum.SmartClinic, "Hello", null, "201000000001", Clinic, User,
            new MessagingCredentialsConfig { SMMControlAccessToken = "master", SMMControlInstanceId = unlinked }));
        Assert.False(await helper.Message(HealthyPlusPostTypeEnum.SmartClinic, "Hello", null, "201000000001", Clinic, User,
            new MessagingCredentialsConfig { SMMControlAccessToken = "another-clinic", SMMControlInstanceId = sender.InstanceId }));

        // Only the one accepted message reached the server.
        var message = Assert.Single(smm.State.Messages);
        Assert.Equal((sender.InstanceId, "201000000001", "Hello"), (message.InstanceId, message.Number, message.Message));
    }

    private async Task<ClinicSmmSenderViewModel> CampaignSetup()
    {
        // Two mobiles are usable, one written locally and one with a plus prefix. The third is too
        // short and is left out of the audience.
        f.Seed(new Patient { PatientId = 1, ClinicId = Clinic, FullName = "Mona", Mobile = "01000000001" },
            new Patient { PatientId = 2, ClinicId = Clinic, FullName = "Omar", Mobile = "+201000000002" },
            new Patient { PatientId = 3, ClinicId = Clinic, FullName = "No mobile", Mobile = "0100" });
        // Campaign actions need these permissions on the MarketingCampaign part.
        f.Grant(PartTypeEnum.MarketingCampaign, PermissionTypeEnum.Add);
        f.Grant(PartTypeEnum.MarketingCampaign, PermissionTypeEnum.View);
        f.Grant(PartTypeEnum.MarketingCampaign, PermissionTypeEnum.Edit);
        return await LinkedSender("Front desk");
    }

    /// <summary>
    /// Min and max delay are both 5 s, so each message is scheduled exactly 5 s after the one
    /// before it.
    /// </summary>
    private static MarketingCampaignLaunchModel Launch(int senderId) => new()
    {
        Title = "Offer", MessageBody = "20% off this week", AudienceType = MarketingCampaignAudienceTypeEnum.AllPatients,
        DelayMinSeconds = 5, DelayMaxSeconds = 5, SenderIds = new List<int> { senderId }
    };

    [Fact]
    public async Task LaunchedCampaignSendsEachDueMessageOnceAndCompletes()
    {
        var sender = await CampaignSetup();
        var campaigns = f.Get<IMarketingCampaignService>();
        // The preview counts 2 recipients, because the patient with the short mobile does not
        // count.
        Assert.Equal(2, await campaigns.PreviewAudience(new MarketingCampaignPreviewModel { AudienceType = MarketingCampaignAudienceTypeEnum.AllPatients }, Clinic, User));

        var campaign = await campaigns.Launch(Launch(sender.ClinicSmmSenderId), Clinic, User);
        Assert.Equal((2, 2), (campaign.TotalRecipients, campaign.PendingCount));

        // The first message is due now and the second is due 5 s later, so two passes send only
        // one message.
        await campaigns.ProcessDueMessagesAsync(CancellationToken.None);
        await campaigns.ProcessDueMessagesAsync(CancellationToken.None);
        Assert.Single(smm.State.Messages); // the second is due 5 s later

        // Moving every schedule a minute into the past makes the rest due without waiting.
        await f.Db.MarketingCampaignMessages.ExecuteUpdateAsync(m => m.SetProperty(x => x.ScheduledSendAtUtc, DateTime.UtcNow.AddMinutes(-1)));
        await campaigns.ProcessDueMessagesAsync(CancellationToken.None);
        await campaigns.ProcessDueMessagesAsync(CancellationToken.None);

        // Each patient got exactly one message, so the message already sent was not sent again.
        // Both numbers are sent in the same normalized form.
        Assert.Equal(new[] { "201000000001", "201000000002" }, smm.State.Messages.Select(m => m.Number).Order());
        var done = await campaigns.GetById(campaign.MarketingCampaignId, Clinic, User);
        Assert.Equal((MarketingCampaignStatusEnum.Completed, 2), (done.Status, done.SentCount));
        // Logs come newest first, and the last action is Completed.
        Assert.Equal(MarketingCampaignLogActionEnum.Completed, (await campaigns.GetLogs(campaign.MarketingCampaignId, Clinic, User))[0].Action);
        var sent = await campaigns.SearchMessages(new MarketingCampaignMessageSearchModel { MarketingCampaignId = campaign.MarketingCampaignId, Term = "Omar", Take = 10 }, Clinic, User);
        Assert.Equal(1, sent.Total);

        // A sender referenced by a campaign cannot be deleted.
        var ex = await Assert.ThrowsAnyAsync<Exception>(() => f.Get<IClinicSmmSenderService>().Delete(sender.ClinicSmmSenderId, Clinic, User));
        Assert.Contains("used in marketing campaigns", ex.Message);
    }

    [Fact]
    public async Task PausedCampaignSendsNothingUntilResumedAndCancelEndsIt()
    {
        var sender = await CampaignSetup();
        f.Grant(PartTypeEnum.MarketingCampaign, PermissionTypeEnum.Delete);
        var campaigns = f.Get<IMarketingCampaignService>();
        var campaign = await campaigns.Launch(Launch(sender.ClinicSmmSenderId), Clinic, User);

        Assert.True(await campaigns.Pause(campaign.MarketingCampaignId, Clinic, User));
        // A second pause of a paused campaign returns false.
        Assert.False(await campaigns.Pause(campaign.MarketingCampaignId, Clinic, User));
        await campaigns.ProcessDueMessagesAsync(CancellationToken.None);
        Assert.Empty(smm.State.Messages);
        // Backdating makes both messages due, as after a long pause.
        await f.Db.MarketingCampaignMessages.ExecuteUpdateAsync(m => m.SetProperty(x => x.ScheduledSendAtUtc, DateTime.UtcNow.AddMinutes(-1))); // a long pause

        Assert.True(await campaigns.Resume(campaign.MarketingCampaignId, Clinic, User));
        // After resume, one pass sends a single message even though both messages are due.
        await campaigns.ProcessDueMessagesAsync(CancellationToken.None);
        Assert.Single(smm.State.Messages);

        Assert.True(await campaigns.Cancel(campaign.MarketingCampaignId, Clinic, User));
        // Cancel works once. The unsent message is counted as cancelled next to the one sent.
        Assert.False(await campaigns.Cancel(campaign.MarketingCampaignId, Clinic, User));
        var cancelled = await campaigns.GetById(campaign.MarketingCampaignId, Clinic, User);
        Assert.Equal((MarketingCampaignStatusEnum.Cancelled, 1, 1), (cancelled.Status, cancelled.SentCount, cancelled.CancelledCount));
    }

    [Fact]
    public async Task LaunchIsRefusedWithoutAudienceOrWithAnUnknownSenderAndLeavesNothing()
    {
        var sender = await CampaignSetup();
        var campaigns = f.Get<IMarketingCampaignService>();
        var noAudience = Launch(sender.ClinicSmmSenderId);
        noAudience.AudienceType = MarketingCampaignAudienceTypeEnum.SelectedClassifications;
        // No patient has classification 9, so this audience is empty.
        noAudience.AudienceFilter = new MarketingCampaignAudienceFilter { PatientClassificationList = new List<int> { 9 } };

        var ex = await Assert.ThrowsAnyAsync<Exception>(() => campaigns.Launch(noAudience, Clinic, User));
        Assert.Equal("No recipients match the selected audience.", ex.Message);
        // Sender id 99 does not exist. Neither launch saves a campaign.
        ex = await Assert.ThrowsAnyAsync<Exception>(() => campaigns.Launch(Launch(99), Clinic, User));
        Assert.Equal("One or more senders are invalid or inactive.", ex.Message);
        Assert.Equal(0, (await campaigns.Search(new MarketingCampaignSearchModel { Take = 10 }, Clinic, User)).Total);
    }

    [Fact]
    public async Task BannersAreAddedEditedListedInOrderAndDeleted()
    {
        var banners = f.Get<IPatientAppBannerService>();
        // A blank URL is refused with null. The second URL is saved trimmed.
        Assert.Null(await banners.Insert(new PatientAppBannerViewModel { BannerUrl = " " }, Clinic, User));
        var second = await banners.Insert(new PatientAppBannerViewModel { BannerUrl = " https://cdn/b.png ", DisplayOrder = 2, IsActive = true }, Clinic, User);
        var first = await banners.Insert(new PatientAppBannerViewModel { BannerUrl = "https://cdn/a.png", DisplayOrder = 1 }, Clinic, User);

        second.Title = "Summer";
        Assert.Equal("Summer", (await banners.Edit(second, Clinic, User)).Title);
        // The list follows DisplayOrder rather than insert order, and it includes the banner left
        // inactive.
        Assert.Equal(new[] { "https://cdn/a.png", "https://cdn/b.png" }, (await banners.GetAll(Clinic, User)).Select(b => b.BannerUrl));

        // Editing with another clinic's id returns null. A second delete of the same banner
        // returns false.
        Assert.Null(await banners.Edit(first, 2, User)); // another clinic's
        Assert.True(await banners.Delete(first.PatientAppBannerId, Clinic, User));
        Assert.False(await banners.Delete(first.PatientAppBannerId, Clinic, User));
    }
}
