/*
 * Tests for the clinic's laser devices and their daily pulse logs. Each test opens a day with a
 * counter reading and closes it with a later one. The service compares the pulses counted on the
 * device with those booked on treatment records, and a variance sends the log to PendingReview
 * until someone resolves it. Photos, the dashboard, search and the day detail are checked on the
 * same logs. Every test class instance gets a fresh fixture, so the data seeded in the constructor
 * is all a test starts with.
 */
using System.Text.Json;
using ClinicModel.DeviceSection;
using ClinicService.DeviceSection;
using ClinicService.Setup;
using HealthyPlusCore.Enums;
using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Models.DeviceSection;
using HealthyPlusModel.DeviceSection;
using HealthyPlusModel.MedicalStaffSection;
using HealthyPlusModel.OperationRecordSection;
using HealthyPlusModel.OperationSection;
using HealthyPlusModel.PatientSection;

namespace ClinicService.Tests;

public class DeviceSectionTests : IDisposable
{
    /// <summary>
    /// Short aliases for the fixture's clinic and user, which every service call takes as its last
    /// two arguments.
    /// </summary>
    private const int C = ClinicFixture.ClinicId;
    private const string U = ClinicFixture.UserId;
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own fixture, and Dispose
    /// releases it.
    /// </summary>
    private readonly ClinicFixture f = new();

    /// <summary>
    /// Device 1 is the laser with 340 booked pulses that the variance figures below depend on.
    /// Device 2 has a type id other than Laser, so daily logs are refused for it.
    /// </summary>
    public DeviceSectionTests()
    {
        // A laser device that booked 340 pulses today on one treatment record, and a non-laser device.
        f.Seed(
            new Device { DeviceId = 1, ClinicId = C, Name = "Diode", DeviceTypeId = (int)DeviceTypeEnum.Laser },
            new Device { DeviceId = 2, ClinicId = C, Name = "Scale", DeviceTypeId = 99 },
            new DeviceLaser
            {
                ClinicId = C, DeviceId = 1, PlusesOut = 340, CreatedDate = DateTime.UtcNow,
                OperationRecord = new OperationRecord { ClinicId = C, CreatedId = U, ClinicBranchId = ClinicFixture.BranchId, Doctor = new Doctor { ClinicId = C }, Patient = new Patient { FirstName = "Nour" }, Operation = new Operation { Name = "Hair removal" } },
            });
    }

    public void Dispose() => f.Dispose();

    /// <summary>Opening 1000, closing 1350: 350 counted against 340 booked.</summary>
    private async Task<DeviceDailyLog> OpenAndCloseToday(IDeviceDailyLogService logs)
    {
        // The opening reading creates or reuses today's log for device 1, and its id is what the
        // closing reading needs.
        var opened = await logs.InsertOpeningReading(1, DateTime.UtcNow, 1000, false, false, null, C, U);
        return await logs.InsertClosingReading(opened.DeviceDailyLogId, 1350, null, C, U);
    }

    [Fact]
    public async Task DevicesAreAddedListedEditedAndDeleted()
    {
        var devices = f.Get<IDeviceService>();
        // The insert adds a third device to the two seeded in the constructor, which is why the
        // list count below is 3.
        var laser = await devices.Insert(new DeviceViewModel { Name = "Alexandrite", DeviceTypeId = 1 }, C, U);
        laser.Name = "Alexandrite 755";
        Assert.Equal("Alexandrite 755", (await devices.Edit(laser, C, U)).Name);
        Assert.Equal(3, (await devices.GetAll(C, U)).Count);
        Assert.True(await devices.Delete(laser.DeviceId, C, U));
        Assert.Null(await devices.GetById(laser.DeviceId, C, U));
    }

    [Fact]
    public async Task DayIsOpenedClosedPhotographedAndResolved()
    {
        // Resolving a variance needs this permission. Without it the resolve steps below would not
        // reach the Approved state.
        f.Grant(PartTypeEnum.DeviceDailyLog, PermissionTypeEnum.ResolveDeviceDailyLog);
        var logs = f.Get<IDeviceDailyLogService>();
        // Device 2 is not a laser, so no log is created for it.
        Assert.Null(await logs.GetOrCreateLog(2, DateTime.UtcNow, C, U));
        var opened = await logs.GetOrCreateLog(1, DateTime.UtcNow, C, U);
        await logs.InsertOpeningReading(1, DateTime.UtcNow, 1000, false, false, null, C, U);
        // A closing reading of 999 is below the opening 1000 and is refused with null, leaving the
        // log open for the real closing.
        Assert.Null(await logs.InsertClosingReading(opened.DeviceDailyLogId, 999, null, C, U));

        var closed = await logs.InsertClosingReading(opened.DeviceDailyLogId, 1350, null, C, U);
        // 1350 - 1000 gives 350 counted pulses, the laser record gives 340 booked, and 340 - 350
        // gives a variance of -10.
        Assert.Equal((350, 340, -10), (closed.ActualPulses, closed.RegisteredPulses, closed.Variance));
        // Counting more pulses than were booked is classed as Overreport and puts the log in
        // PendingReview.
        Assert.Equal((DeviceDailyLogVarianceTypeEnum.Overreport, DeviceDailyLogStatusEnum.PendingReview), (closed.VarianceTypeId, closed.StatusId));
        // Sending the opening reading again for a day already under review returns that log with
        // its status unchanged.
        Assert.Equal(DeviceDailyLogStatusEnum.PendingReview, (await logs.InsertOpeningReading(1, DateTime.UtcNow, 1000, false, false, null, C, U)).StatusId);
        // Yesterday opens and closes at 500, so it counts no pulses. The laser record was booked
        // today, so none are booked either.
        var yesterday = await logs.InsertOpeningReading(1, DateTime.UtcNow.AddDays(-1), 500, false, false, null, C, U);
        await logs.InsertClosingReading(yesterday.DeviceDailyLogId, 500, null, C, U);
        await logs.AddAttachment(yesterday.DeviceDailyLogId, DeviceDailyLogReadingTypeEnum.Opening, "logs/y.jpg", null, FileStorageProviderEnum.Local, "y.jpg", 2048, C, U);
        // The check reads the object returned by the opening call, which is Incomplete even with a
        // closing reading and an opening photo.
        Assert.Equal(DeviceDailyLogStatusEnum.Incomplete, yesterday.StatusId);

        var photo = await logs.AddAttachment(closed.DeviceDailyLogId, DeviceDailyLogReadingTypeEnum.Opening, "logs/open.jpg", null, FileStorageProviderEnum.Local, "open.jpg", 2048, C, U);
        await logs.AddAttachment(closed.DeviceDailyLogId, DeviceDailyLogReadingTypeEnum.Closing, "logs/close.jpg", null, FileStorageProviderEnum.Local, "close.jpg", 2048, C, U);
        // The attachment read back by id keeps the path it was stored with.
        Assert.Equal("logs/open.jpg", (await logs.GetAttachmentById(photo.DeviceDailyLogAttachmentId, C, U)).Path);

        var other = new ResolveVarianceModel { DeviceDailyLogId = closed.DeviceDailyLogId, ResolutionReasonId = (int)DeviceDailyLogResolutionReasonEnum.Other };
        // The reason Other with no notes is refused with null.
        Assert.Null(await logs.ResolveVariance(other, C, U));
        other.ResolutionNotes = "test shots before the first patient";
        Assert.Equal(DeviceDailyLogStatusEnum.Approved, (await logs.ResolveVariance(other, C, U)).StatusId);
        // Once the day is Approved, a new opening reading for it is refused with null.
        Assert.Null(await logs.InsertOpeningReading(1, DateTime.UtcNow, 1000, false, false, null, C, U));
    }

    [Fact]
    public async Task VarianceIsAnIssueUntilResolvedAndShowsOnTheDashboardSearchAndDayDetail()
    {
        f.Grant(PartTypeEnum.DeviceDailyLog, PermissionTypeEnum.ResolveDeviceDailyLog);
        var logs = f.Get<IDeviceDailyLogService>();
        // After this call the log has the -10 Overreport variance and is PendingReview.
        var closed = await OpenAndCloseToday(logs);

        // Today's PendingReview log is counted as a flag and as a pending review.
        Assert.Equal(2, await logs.GetPendingIssuesCount(C));
        // The results are serialized to JSON and read by property name. GetProperty is
        // case-sensitive, so "PendingCount" and "variance" must match the names exactly as the
        // service emits them.
        var dashboard = JsonSerializer.SerializeToElement(await logs.GetDashboard(new DeviceDailyLogDashboardModel(), C, U));
        Assert.Equal(1, dashboard.GetProperty("PendingCount").GetInt32());
        Assert.Equal(-10, dashboard.GetProperty("Devices")[0].GetProperty("variance").GetInt32());
        var found = JsonSerializer.SerializeToElement(await logs.Search(new DeviceDailyLogSearchModel { StatusId = (int)DeviceDailyLogStatusEnum.PendingReview, Take = 10 }, C, U));
        Assert.Equal(1, found.GetProperty("Total").GetInt32());
        var day = JsonSerializer.SerializeToElement(await logs.GetDayDetail(closed.DeviceDailyLogId, C, U));
        // The day detail lists the laser usage with the operation name taken from the seeded
        // treatment record.
        Assert.Equal("Hair removal", day.GetProperty("lasers")[0].GetProperty("OperationName").GetString());

        // AcceptWithoutPhoto lets the log be resolved without opening and closing photos, and
        // after that no pending issue is left.
        await logs.ResolveVariance(new ResolveVarianceModel { DeviceDailyLogId = closed.DeviceDailyLogId, ResolutionReasonId = (int)DeviceDailyLogResolutionReasonEnum.Other, ResolutionNotes = "no photos taken", AcceptWithoutPhoto = true }, C, U);
        Assert.Equal(0, await logs.GetPendingIssuesCount(C));
    }
}
