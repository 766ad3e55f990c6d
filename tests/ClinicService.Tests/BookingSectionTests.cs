using System.Text.Json;
using ClinicModel.BookingSection;
using ClinicModel.ManagementReportSection;
using ClinicService.BookingSection;
using ClinicService.ManagementReportSection;
using HealthyPlusCore.Enums;
using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Models.BookingSection;
using HealthyPlusCore.Models.ClinicSection.ClinicConfig;
using HealthyPlusModel.BookingSection;
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.MarketingCampaignSection;
using HealthyPlusModel.MedicalStaffSection;
using HealthyPlusModel.OperationRecordSection;
using HealthyPlusModel.OperationSection;
using HealthyPlusModel.PatientSection;
using HealthyPlusPost.SMMControl;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SmmControl;

namespace ClinicService.Tests;

/// <summary>
/// Bookings of doctor 1 (and 2) for operation 1 in room 1 of branch 1; messages go from a linked
/// sender of the SMM Control stand-in.
/// </summary>
public class BookingSectionTests : IAsyncLifetime
{
    private const int Clinic = ClinicFixture.ClinicId;
    private const string User = ClinicFixture.UserId;
    /// <summary>
    /// Every booking made through Timed is on this day, so searches with DateFrom and DateTo set to
    /// Day find them all.
    /// </summary>
    private static readonly DateTime Day = new(2026, 3, 5);
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit runs before each test on a new instance of this
    /// class.
    /// </summary>
    private SmmControlServer smm = null!;
    private ClinicFixture f = null!;
    /// <summary>
    /// Resolved from the fixture's one scope on each access, the same scope f.Db comes from.
    /// </summary>
    private IBookingService Bookings => f.Get<IBookingService>();

    public async Task InitializeAsync()
    {
        // Started with port 0; only the server's Url is used afterwards, so no port is fixed here.
        smm = await SmmControlServer.StartAsync(0);
        // The callback runs after AddClinicServices, so this base URL is layered on top of what
        // the services register.
        f = new ClinicFixture(s => s.Configure<SMMControlSettings>(o => o.BaseUrl = smm.Url));
        var instance = smm.State.CreateInstance("token");
        // Scan only links an instance in the waiting state that EnsureQr sets; without this step
        // Scan returns false and every Send is refused as not connected.
        smm.State.EnsureQr(instance, "token");
        smm.State.Scan(instance);
        // The config's ConfirmLinkBaseUrl is the prefix the confirmation test splits the message
        // on, and ManagementReportMobiles is where the done-without-treatment report goes.
        f.Seed(new Doctor { DoctorId = 1, ClinicId = Clinic, Name = "Dr. Sami" }, new Doctor { DoctorId = 2, ClinicId = Clinic, Name = "Dr. Lina" },
            new Operation { OperationId = 1, ClinicId = Clinic, Name = "Cleaning" },
            new ClinicSmmSender { ClinicId = Clinic, Name = "Desk", InstanceId = instance, AccessToken = "token", IsActive = true },
            new ClinicConfig { ClinicId = Clinic, ConfigId = ClinicConfigTypeEnum.Booking, ConfigJson = JsonSerializer.Serialize(new BookingConfig
            {
                ConfirmLinkBaseUrl = "https://clinic.example/confirm/", ManagementReportMobiles = { "201000000009" }
            }) });
    }

    /// <summary>
    /// The fixture is disposed before the server is stopped.
    /// </summary>
    public async Task DisposeAsync()
    {
        f.Dispose();
        await smm.DisposeAsync();
    }

    /// <summary>
    /// A timed booking for the fixture's room. Its phone 201000000001 is the number the
    /// confirmation message is expected to reach.
    /// </summary>
    private static BookingViewModel Timed(string start, string end, int doctorId = 1, string patient = "Omar Adel") => new()
    {
        Date = Day, DoctorId = doctorId, ClinicRoomId = ClinicFixture.RoomId, BookingStatusId = (int)BookingStatusEnum.Booked, IsTime = true,
        StartTime = start, EndTime = end, PatientName = patient, PatientPhone = "201000000001", OperationList = { 1 }
    };

    /// <summary>
    /// A queued booking: IsTime is false and the slot is the reservation number. It has no patient
    /// phone.
    /// </summary>
    private static BookingViewModel Queued(int number, DateTime day) => new()
    {
        Date = day, DoctorId = 1, ClinicRoomId = ClinicFixture.RoomId, BookingStatusId = (int)BookingStatusEnum.Booked, IsTime = false,
        ReservationNumber = number, PatientName = "Mona", OperationList = { 1 }
    };

    [Fact]
    public async Task BookingIsMadeListedEditedMovedToAnotherDoctorUnlinkedAndDeleted()
    {
        var made = (await Bookings.Insert(Timed("10:00", "10:30"), Clinic, User))!;
        // The model sets only the room, yet the result carries the fixture's branch 1, and the
        // first booking gets code 1.
        Assert.Equal((1, ClinicFixture.BranchId, 1), (made.Code, made.ClinicBranchId, Assert.Single(made.OperationList)));

        // Searching with "omar" finds "Omar Adel", so this name filter is shown ignoring case.
        var search = await Bookings.Search(new BookingSearchModel { DateFrom = Day, DateTo = Day, PatientName = "omar" }, Clinic, User);
        Assert.Equal(made.BookingId, Assert.IsType<BookingViewModel>(Assert.Single((IEnumerable<object>)search.Data!)).BookingId);
        var queue = (List<BookingViewModel>)(await Bookings.ReservedTime(new BookingSearchModel { DateFrom = Day }, Clinic, User))!;
        Assert.Equal(new List<int> { 1 }, Assert.Single(queue).OperationList);

        made.StartTime = "11:00";
        made.EndTime = "11:30";
        Assert.Equal("11:00", (await Bookings.Edit(made, Clinic, User))!.StartTime);

        made.DoctorId = 2;
        made.CreatedId = User;
        // UpdateBookingDoctor is called on the concrete BookingService, hence the cast. The doctor
        // change is read back from the database rather than from the returned model.
        Assert.True(await ((BookingService)Bookings).UpdateBookingDoctor(Clinic, made));
        Assert.Equal(2, (await f.Db.Bookings.AsNoTracking().SingleAsync()).DoctorId);

        // A patient and an operation record are seeded so that the booking operation can point at
        // record 3.
        f.Seed(new Patient { PatientId = 7, ClinicId = Clinic }, new OperationRecord { OperationRecordId = 3, ClinicId = Clinic, CreatedId = User, ClinicBranchId = ClinicFixture.BranchId, PatientId = 7, OperationId = 1, DoctorId = 2 });
        var link = await f.Db.BookingOperations.SingleAsync();
        link.OperationRecordId = 3;
        await f.Db.SaveChangesAsync();
        // Removing the link clears OperationRecordId but keeps the booking operation row, which is
        // read back below.
        Assert.True(await Bookings.RemoveLinkWithOperationRecord(link.BookingOperationId, Clinic, User));
        Assert.Null((await f.Db.BookingOperations.AsNoTracking().SingleAsync()).OperationRecordId);

        // Deleting the booking leaves neither the booking nor any history log rows.
        Assert.True(await Bookings.Delete(made.BookingId!.Value, Clinic, User));
        Assert.Empty(f.Db.Bookings);
        Assert.Empty(f.Db.BookingHistoryLogs);
    }

    [Fact] // a user tied to one doctor
    public async Task DoctorRestrictedUserNeitherFindsNorChangesAnotherDoctorsBookings()
    {
        // The booking belongs to doctor 2 and is marked Done, so it would count in
        // DoneWithoutOperationReport if the user could see it.
        var other = (await Bookings.Insert(Timed("10:00", "10:30", doctorId: 2), Clinic, User))!.BookingId!.Value;
        await Bookings.ChangeBookingStatus((int)BookingStatusEnum.Done, other, Clinic, User);
        (await f.Db.ClinicUsers.SingleAsync()).RestrictedDoctorId = 1;
        // The restriction is set after the insert, so only reads and changes run under it.
        await f.Db.SaveChangesAsync();

        var range = new BookingSearchModel { DateFrom = Day, DateTo = Day };
        Assert.Equal(0, (await Bookings.Search(range, Clinic, User))!.Total);
        Assert.Equal(0, (await Bookings.DoneWithoutOperationReport(range, Clinic, User))!.Total);

        f.Seed(new Patient { PatientId = 7, ClinicId = Clinic }, new OperationRecord { OperationRecordId = 3, ClinicId = Clinic, CreatedId = User, ClinicBranchId = ClinicFixture.BranchId, PatientId = 7, OperationId = 1, DoctorId = 2 });
        var link = await f.Db.BookingOperations.SingleAsync();
        link.OperationRecordId = 3;
        await f.Db.SaveChangesAsync();
        // Both the unlink and the delete are refused for doctor 2's booking, and the link still
        // points at record 3 afterwards.
        Assert.False(await Bookings.RemoveLinkWithOperationRecord(link.BookingOperationId, Clinic, User));
        Assert.False(await Bookings.Delete(other, Clinic, User));
        Assert.Equal(3, (await f.Db.BookingOperations.AsNoTracking().SingleAsync()).OperationRecordId);
    }

    [Fact] // with auto-correct on, a booking is linked to a patient by phone, else by a close name
    public async Task AutoCorrectLinksABookingToAPatientOnlyByPhoneOrACloseName()
    {
        (await f.Db.ClinicConfigs.SingleAsync()).ConfigJson = JsonSerializer.Serialize(new BookingConfig { EnableAutoCorrectPatientId = true });
        // The patient's mobile differs from the booking phone 201000000001. The first insert below
        // can therefore only link through the close name "Omar Adl"; "Hana Samir" stays unlinked.
        f.Seed(new Patient { PatientId = 7, ClinicId = Clinic, FullName = "Omar Adel", Mobile = "201000000099" });

        Assert.Equal(7, (await Bookings.Insert(Timed("10:00", "10:30", patient: "Omar Adl"), Clinic, User))!.PatientId);
        Assert.Null((await Bookings.Insert(Timed("11:00", "11:30", patient: "Hana Samir"), Clinic, User))!.PatientId);
    }

    [Fact] // a doctor's time can be booked once; another doctor, or a later time, is free
    public async Task TimeAlreadyReservedForTheDoctorIsRefused()
    {
        Assert.NotNull(await Bookings.Insert(Timed("10:00", "10:30"), Clinic, User));
        // 10:15 to 10:45 overlaps doctor 1's 10:00 to 10:30 booking, so the insert is refused and
        // returns null rather than throwing.
        Assert.Null(await Bookings.Insert(Timed("10:15", "10:45", patient: "Hana"), Clinic, User));
        Assert.NotNull(await Bookings.Insert(Timed("10:15", "10:45", doctorId: 2), Clinic, User));
        // No working-time check runs: an hour no working time covers, e.g. 03:00 at night, is taken.
        Assert.NotNull(await Bookings.Insert(Timed("03:00", "03:30"), Clinic, User));

        // An edit is held to the same rule: moving this 11:00 booking to start at 10:20 overlaps
        // the first booking, and Edit returns null.
        var second = (await Bookings.Insert(Timed("11:00", "11:30"), Clinic, User))!;
        second.StartTime = "10:20";
        Assert.Null(await Bookings.Edit(second, Clinic, User));
    }

    [Fact] // queue numbers of a room
    public async Task ReservationNumbersDoNotRepeatWithinADay()
    {
        Assert.NotNull(await Bookings.Insert(Queued(1, Day), Clinic, User));
        // Unlike a time clash, a taken number throws, and the message is the key
        // "ReservationNumberTaken".
        var ex = await Assert.ThrowsAsync<Exception>(() => Bookings.Insert(Queued(1, Day), Clinic, User));
        Assert.Equal("ReservationNumberTaken", ex.Message);
        // Number 1 is taken on Day, so the next number for the room is 2.
        Assert.Equal(2, await Bookings.GenerateReservationNumber(ClinicFixture.RoomId, Day, Clinic));
        Assert.NotNull(await Bookings.Insert(Queued(1, Day.AddDays(1)), Clinic, User));

        // Moving a queued booking to another day gives it that day's next number.
        var moved = (await Bookings.Insert(Queued(2, Day), Clinic, User))!;
        // Day plus one already holds number 1 from the insert above, so the moved booking's number
        // 2 is kept as that day's next number.
        moved.Date = Day.AddDays(1);
        Assert.Equal(2, (await Bookings.Edit(moved, Clinic, User))!.ReservationNumber);
    }

    [Fact]
    public async Task StatusChangeIsLoggedInTheTimeline()
    {
        // The user is granted Update on the booking part before the status change.
        f.Grant(PartTypeEnum.Booking, PermissionTypeEnum.Update);
        var made = (await Bookings.Insert(Timed("10:00", "10:30"), Clinic, User))!;
        var done = (await Bookings.ChangeBookingStatus((int)BookingStatusEnum.Done, made.BookingId!.Value, Clinic, User))!;

        // The timeline is newest first: index 0 is the status change and index 1 the creation. The
        // descriptions are Arabic, with the old and new status names in brackets.
        var timeline = Assert.IsType<List<BookingLogViewModel>>(done.StatusLog);
        Assert.Equal(2, timeline.Count);
        Assert.Equal("تغيير الحالة من [محجوز] إلى [تم]", timeline[0].Description);
        Assert.StartsWith("إنشاء حجز", timeline[1].Description);
        Assert.NotNull((await f.Db.Bookings.SingleAsync()).DoneDate);

        // An edit that changes the status logs the status it moves to, as ChangeBookingStatus does.
        done.BookingStatusId = (int)BookingStatusEnum.NoShow;
        var edited = (await Bookings.Edit(done, Clinic, User))!;
        // Status log ids in order show creation logging Booked, then ChangeBookingStatus logging
        // Done, then the edit logging NoShow.
        Assert.Equal(new[] { (int)BookingStatusEnum.Booked, (int)BookingStatusEnum.Done, (int)BookingStatusEnum.NoShow }, f.Db.BookingStatusLogs.OrderBy(s => s.BookingStatusLogId).Select(s => s.BookingStatusId));
        Assert.StartsWith("تغيير الحالة من [تم] إلى [لم يحضر]", ((List<BookingLogViewModel>)edited.StatusLog!)[0].Description);
    }

    [Fact]
    public async Task ConfirmationGoesToThePatientWhoConfirmsThroughTheLink()
    {
        var made = (await Bookings.Insert(Timed("10:00", "10:30"), Clinic, User))!;
        Assert.True(await Bookings.SendBookingConfirmMessage(made.BookingId!.Value, Clinic, User));

        var message = Assert.Single(smm.State.Messages);
        Assert.Equal("201000000001", message.Number);
        // The link id is whatever follows the configured ConfirmLinkBaseUrl in the message text.
        var linkId = message.Message.Split("https://clinic.example/confirm/")[1];
        Assert.False(await Bookings.Confirm("no-such-link"));
        Assert.True(await Bookings.Confirm(linkId));
        Assert.Equal((int)BookingStatusEnum.Confirmed, (await f.Db.Bookings.AsNoTracking().SingleAsync()).BookingStatusId);
        // An unknown booking id sends nothing and returns false.
        Assert.False(await Bookings.SendBookingConfirmMessage(999, Clinic, User));
    }

    [Fact] // a day's confirmations, run by the schedule once
    public async Task DaysConfirmationsGoOnceToBookingsNotYetSent()
    {
        await Bookings.Insert(Timed("10:00", "10:30"), Clinic, User);
        await Bookings.Insert(Timed("11:00", "11:30", patient: "Hana"), Clinic, User);
        // This third booking has no phone, so it is the one expected to fail in the scheduled run.
        var noPhone = Timed("12:00", "12:30");
        noPhone.PatientPhone = null;
        await Bookings.Insert(noPhone, Clinic, User);

        // The result is serialized to JSON so its Sent, Failed and AlreadySent properties can be
        // read. Here two bookings have phones and one does not, giving 2 sent and 1 failed.
        var first = JsonSerializer.SerializeToElement(await Bookings.SendBookingConfirmMessage(Day, Clinic, User, isScheduled: true));
        Assert.Equal((2, 1), (first.GetProperty("Sent").GetArrayLength(), first.GetProperty("Failed").GetArrayLength()));
        var again = JsonSerializer.SerializeToElement(await Bookings.SendBookingConfirmMessage(Day, Clinic, User, isScheduled: true));
        Assert.True(again.GetProperty("AlreadySent").GetBoolean());
        // One management report log holds the run's totals: 3 bookings, 2 sent, 1 failed.
        var log = await f.Db.ManagementReportLogs.SingleAsync();
        Assert.Equal((3, 2, 1, ManagementReportLogStatusEnum.Success), (log.TotalCount, log.SentCount, log.FailedCount, log.Status));

        // The background run sends the next day's once its hour has come.
        (await f.Db.ClinicConfigs.SingleAsync()).ConfigJson = JsonSerializer.Serialize(new BookingConfig { ConfirmMessageSendHour = 0 });
        var tomorrow = Timed("10:00", "10:30");
        // The date comes from the clock rather than Day, because the background run picks the next
        // day from now.
        tomorrow.Date = DateTime.UtcNow.Date.AddDays(1);
        await Bookings.Insert(tomorrow, Clinic, User);
        // Two runs add only one message: 2 from before plus 1 for tomorrow makes 3.
        await Bookings.ProcessDueConfirmMessagesAsync(CancellationToken.None);
        await Bookings.ProcessDueConfirmMessagesAsync(CancellationToken.None);
        Assert.Equal(3, smm.State.Messages.Count);
    }

    [Fact]
    public async Task ReportsShowTimeInEachStatusAndBookingsDoneWithoutATreatment()
    {
        var a = (await Bookings.Insert(Timed("10:00", "10:30"), Clinic, User))!.BookingId!.Value;
        var b = (await Bookings.Insert(Timed("11:00", "11:30", patient: "Hana"), Clinic, User))!.BookingId!.Value;
        // Booking a goes Booked, Confirmed, Done; booking b goes Booked, Done.
        await Bookings.ChangeBookingStatus((int)BookingStatusEnum.Confirmed, a, Clinic, User);
        await Bookings.ChangeBookingStatus((int)BookingStatusEnum.Done, a, Clinic, User);
        await Bookings.ChangeBookingStatus((int)BookingStatusEnum.Done, b, Clinic, User);
        f.Seed(new Patient { PatientId = 7, ClinicId = Clinic }, new OperationRecord { OperationRecordId = 3, ClinicId = Clinic, CreatedId = User, ClinicBranchId = ClinicFixture.BranchId, PatientId = 7, OperationId = 1, DoctorId = 1 });
        // ExecuteUpdateAsync writes straight to the database, linking b's operation to record 3,
        // so only a is done without a treatment.
        await f.Db.BookingOperations.Where(s => s.BookingId == b).ExecuteUpdateAsync(s => s.SetProperty(x => x.OperationRecordId, 3));

        var range = new BookingSearchModel { DateFrom = Day, DateTo = Day };
        var durations = JsonSerializer.SerializeToElement((await Bookings.StatusDurationReport(range, Clinic, User)).Data);
        // Booked counts 2 because both bookings started in it, Confirmed counts 1 for a, and the
        // final Done status has no entry.
        Assert.Equal([((int)BookingStatusEnum.Booked, 2), ((int)BookingStatusEnum.Confirmed, 1)], // the first status counts from creation
            durations.EnumerateArray().Select(d => (d.GetProperty("BookingStatusId").GetInt32(), d.GetProperty("Count").GetInt32())));
        var undone = (List<BookingViewModel>)(await Bookings.DoneWithoutOperationReport(range, Clinic, User)).Data!;
        Assert.Equal(a, Assert.Single(undone).BookingId);

        // The report goes to the config's one management mobile and lists booking a's patient,
        // Omar Adel.
        var sent = await Bookings.SendDoneWithoutOperationReportWhatsApp(new BookingSearchModel { DateFrom = Day, DateTo = Day }, Clinic, User);
        Assert.Equal((1, "201000000009"), (sent.RowCount, Assert.Single(sent.SentTo)));
        Assert.Contains("Omar Adel", Assert.Single(smm.State.Messages).Message);

        // Scheduled, the day's report goes once.
        var reports = f.Get<IManagementReportService>();
        // With the scheduled flag and Day, the first call sends and the second reports
        // AlreadySent. That leaves 2 messages in all: the manual report and this one.
        Assert.Single((await reports.SendDoneWithoutOperationReportWhatsApp(new BookingSearchModel(), Clinic, User, true, Day)).SentTo);
        Assert.True((await reports.SendDoneWithoutOperationReportWhatsApp(new BookingSearchModel(), Clinic, User, true, Day)).AlreadySent);
        Assert.Equal(2, smm.State.Messages.Count);
    }

    [Fact]
    public async Task StatusListHasTheFixedStatuses()
    {
        var statuses = await f.Get<IBookingStatusService>().GetAll();
        // The statuses come back in the enum's value order, one per member.
        Assert.Equal(Enum.GetValues<BookingStatusEnum>().Select(s => (int)s), statuses.Select(s => s.BookingStatusId));
        Assert.Equal("No Show", statuses.Single(s => s.BookingStatusId == (int)BookingStatusEnum.NoShow).Name);
    }
}
