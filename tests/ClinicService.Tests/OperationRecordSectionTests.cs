/*
 * Tests treatment records and the services around them against a fixture database. The first class
 * seeds one paid record and starts a local messaging server, whose address goes into the fixture's
 * settings. It checks how consumables change the doctor's cost, the lookup services for discount
 * reasons, prescriptions and templates, and follow-up messages that are scheduled, sent and
 * cancelled. The second class seeds doctors, a patient and an operation and runs the records
 * service itself: discounts, drugs, laser pulses, bundle sessions, doctor restriction, payment
 * allocation, refunds, and PDF and Excel output. PdfSharp and ClosedXML read back the files the
 * services write.
 */
using System.Text.Json;
using ClinicModel.OperationRecordSection;
using ClinicService.OperationRecordSection;
using ClinicService.OperationRecordSection.Prescription;
using HealthyPlusCore.Enums;
using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Models.ClinicSection.ClinicConfig;
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.DrugSection;
using HealthyPlusModel.MedicalStaffSection;
using HealthyPlusModel.OperationRecordSection;
using HealthyPlusModel.OperationSection;
using HealthyPlusModel.PatientSection;
using HealthyPlusModel.StockTransactionSection.Sales;
using HealthyPlusPost.SMMControl;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.IO;
using SmmControl;
using ClinicModel.PatientSection.PatientBundleSection;
using ClosedXML.Excel;
using HealthyPlusModel.BundleSection;
using HealthyPlusModel.PatientSection.PatientBundleSection;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content.Objects;

namespace ClinicService.Tests;

/// <summary>
/// Consumables, discount reasons, prescriptions and follow-up messages on treatment
/// record 1: Mona's laser session with Dr. Sami, paid 1000; the doctor's share is 10% of what is
/// paid less the consumables. Messages go through the SMM Control stand-in.
/// </summary>
public class OperationRecordSectionTests : IAsyncLifetime
{
    private const int C = ClinicFixture.ClinicId;
    private const string U = ClinicFixture.UserId;
    /// <summary>
    /// Both fields are set in InitializeAsync, which xUnit runs before each test.
    /// </summary>
    private SmmControlServer smm = null!;
    private ClinicFixture f = null!;

    public async Task InitializeAsync()
    {
        // The server starts first because the fixture is built with the server's Url as the base
        // address of the messaging settings.
        smm = await SmmControlServer.StartAsync(0);
        f = new ClinicFixture(s => s.Configure<SMMControlSettings>(o => o.BaseUrl = smm.Url));
        // Record 1 is paid 1000 through one receipt. The ratio row's 10 is the percentage used for
        // the doctor's cost.
        f.Seed(new Patient { PatientId = 1, ClinicId = C, FullName = "Mona Ali", Mobile = "01001234567" },
            new Doctor { DoctorId = 1, ClinicId = C, Name = "Dr. Sami" },
            new OperationCategory { OperationCategoryId = 1, ClinicId = C, Name = "Skin" },
            new Operation { OperationId = 1, ClinicId = C, Name = "Laser", OperationCategoryId = 1 },
            new DoctorOperationRatio { ClinicId = C, CenterRatio = 10 },
            new OperationRecord { OperationRecordId = 1, ClinicId = C, CreatedId = U, ClinicBranchId = ClinicFixture.BranchId, PatientId = 1, DoctorId = 1, OperationId = 1,
                OperationDate = new DateTime(2026, 3, 5), OperationRecordReceipt = [new OperationRecordReceipt { ClinicId = C, CreatedId = U, Paid = 1000 }] });
    }

    public async Task DisposeAsync()
    {
        f.Dispose();
        await smm.DisposeAsync();
    }

    /// <summary>
    /// AsNoTracking reads the stored row, so the value is what the service saved and not an entity
    /// the test's context already holds.
    /// </summary>
    private float DoctorCost() => f.Db.OperationRecords.AsNoTracking().Single().DoctorCost;

    [Fact]
    public async Task ConsumablesMoveTheDoctorsShareAreListedWithSalesBillsAndRepriceFromTheDrugUnitCost()
    {
        var consumables = f.Get<IOperationRecordConsumableService>();
        // The doctor's cost is 10% of the 1000 paid less consumables: (1000 − 100) × 0.1 = 90.
        // After the price rises to 200 it is (1000 − 200) × 0.1 = 80.
        var gauze = await consumables.Insert(new OperationRecordConsumableViewModel { OperationRecordId = 1, Title = "Gauze", Price = 100 }, C, U);
        Assert.Equal(90, DoctorCost());
        gauze.Price = 200;
        await consumables.Edit(gauze, C, U);
        Assert.Equal(80, DoctorCost());

        // The sales bill's consumable joins the record's consumable in the search, which gives two
        // entries. The bill dated a day after the record is listed first.
        f.Seed(new SalesBill { ClinicId = C, PatientId = 1, ClinicBranchId = ClinicFixture.BranchId, ClinicStockId = ClinicFixture.StockId, ReleaseDate = new DateTime(2026, 3, 6),
            SalesBillConsumable = [new SalesBillConsumable { ClinicId = C, Title = "Bandage", Price = 5 }] });
        var found = JsonSerializer.SerializeToElement(await consumables.Search(new OperationRecordConsumableSearchModel { Take = 10 }, C, U));
        Assert.Equal(2, found.GetProperty("Total").GetInt32());
        Assert.Equal(["Bandage", "Gauze"], found.GetProperty("Data").EnumerateArray().Select(d => d.GetProperty("Consumables")[0].GetProperty("Title").GetString()));

        // UpdatePrices reprices the record's consumable from the drug used on it. One unit at a
        // cost of 35 gives 35, which replaces the 200.
        f.Seed(new Unit { UnitId = 1, ClinicId = C, Name = "Box" }, new Drug { DrugId = 1, ClinicId = C, Name = "Lidocaine",
            DrugUnit = [new DrugUnit { DrugUnitId = 1, ClinicId = C, UnitId = 1, Cost = 35 }] },
            new OperationRecordDrug { ClinicId = C, OperationRecordId = 1, DrugId = 1, DrugUnitId = 1, ClinicStockId = ClinicFixture.StockId, Count = 1 });
        Assert.True(await consumables.UpdatePrices(1));
        Assert.Equal(35, f.Db.OperationRecordConsumables.AsNoTracking().Single().Price);

        // With the consumable gone, the cost is the full 10% of 1000. Deleting the same id again
        // returns false.
        Assert.True(await consumables.Delete(gauze.OperationRecordConsumableId!.Value, C, U));
        Assert.Equal(100, DoctorCost());
        Assert.False(await consumables.Delete(gauze.OperationRecordConsumableId!.Value, C, U));
    }

    [Fact]
    public async Task DiscountReasonsAreAddedListedEditedAndDeleted()
    {
        var reasons = f.Get<IOperationRecordDiscountReasonService>();
        // Edit changes the name in place, so GetAll still holds a single reason.
        var staff = await reasons.Insert(new OperationRecordDiscountReasonViewModel { Name = "Staff" }, C, U);
        staff.Name = "Staff family";
        await reasons.Edit(staff, C, U);
        Assert.Equal("Staff family", Assert.Single(await reasons.GetAll(C, U)).Name);
        Assert.True(await reasons.Delete(staff.OperationRecordDiscountReasonId!.Value, C, U));
        Assert.Empty(await reasons.GetAll(C, U));
    }

    [Fact]
    public async Task PrescriptionIsSavedWithOnlyItsNewLinesPrintedWithDrugsAndDosesAndDeleted()
    {
        var prescriptions = f.Get<IOperationRecordPrescriptionService>();
        // Before any prescription exists, GetByOperationRecordId returns a model with a null id
        // rather than null.
        Assert.Null((await prescriptions.GetByOperationRecordId(1, C, U)).OperationRecordPrescriptionId);
        // The paper size is trimmed and upper-cased to A5, the branch comes from the record, and
        // the line without a drug name is not kept.
        var model = new OperationRecordPrescriptionViewModel { OperationRecordId = 1, PaperSize = " a5 ", Items =
            [new() { CustomDrugName = "Amoxicillin", Dose = "500 mg", Frequency = "3 times a day" }, new() { Dose = "nothing named" }] };
        await prescriptions.Upsert(model, C, U);
        // The second upsert sends a new line plus the first one and ends with two lines on the
        // same prescription.
        model.Items = [new() { CustomDrugName = "Fucidin cream", Dose = "thin layer" }, model.Items[0]];
        var saved = await prescriptions.Upsert(model, C, U);
        Assert.Equal(("A5", ClinicFixture.BranchId, 2), (saved.PaperSize, saved.ClinicBranchId, saved.Items!.Count));

        // Print takes its own paper size and a language and returns the path of a PDF. Its first
        // page lists each drug with its dose and frequency.
        var path = await prescriptions.Print(1, "A4", C, U, "en");
        using var pdf = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        var text = string.Join("\n", DrugSectionTests.Strings(ContentReader.ReadContent(pdf.Pages[0])));
        foreach (var expected in new[] { "Amoxicillin", "500 mg", "3 times a day", "Fucidin cream", "thin layer" })
            Assert.Contains(expected, text);

        // Once the prescription is deleted, the record has none again and Print returns null.
        Assert.True(await prescriptions.Delete(1, C, U));
        Assert.Null((await prescriptions.GetByOperationRecordId(1, C, U)).OperationRecordPrescriptionId);
        Assert.Null(await prescriptions.Print(1, "A4", C, U, "en"));
    }

    [Fact]
    public async Task PrescriptionDrugsAreListedAndSearchedWhileActive()
    {
        var drugs = f.Get<IPrescriptionDrugService>();
        // Search and GetAll return only active drugs, so switching the first drug off removes it
        // from both.
        var amoxil = await drugs.Insert(new PrescriptionDrugViewModel { NameAr = "أموكسيل", NameEn = "Amoxil", IsActive = true }, C, U);
        await drugs.Insert(new PrescriptionDrugViewModel { NameAr = "بانادول", NameEn = "Panadol", IsActive = true }, C, U);
        Assert.Equal("Amoxil", Assert.Single(await drugs.Search("Amox", C, U)).NameEn);
        amoxil.IsActive = false;
        await drugs.Edit(amoxil, C, U);
        Assert.Empty(await drugs.Search("Amox", C, U));
        Assert.Equal("Panadol", Assert.Single(await drugs.GetAll(C, U)).NameEn);
        Assert.True(await drugs.Delete(amoxil.PrescriptionDrugId!.Value, C, U));
    }

    [Fact]
    public async Task TemplateNeedsAUniqueNameAndALineAndASoftDeletedOneIsNoLongerFound()
    {
        var templates = f.Get<IPrescriptionTemplateService>();
        // Each call builds a template with one named line, the least an upsert accepts.
        PrescriptionTemplateViewModel Template(string name) => new() { Name = name, Items = [new() { CustomDrugName = "Amoxicillin", Dose = "500 mg" }] };
        // The name is trimmed, so the later Flu counts as the same name and is refused with null.
        // A template whose only line has no drug name is refused too.
        var flu = await templates.Upsert(Template(" Flu "), C, U);
        Assert.Equal("500 mg", Assert.Single((await templates.GetById(flu.PrescriptionTemplateId!.Value, C, U))!.Items!).Dose);
        Assert.Null(await templates.Upsert(Template("Flu"), C, U));
        Assert.Null(await templates.Upsert(new PrescriptionTemplateViewModel { Name = "Empty", Items = [new() { Dose = "1" }] }, C, U));
        Assert.Equal("Flu", Assert.Single(await templates.Search("Fl", C, U)).Name);

        // After a soft delete, Search and GetById no longer find the template, and its name can be
        // used again.
        Assert.True(await templates.SoftDelete(flu.PrescriptionTemplateId!.Value, C, U));
        Assert.Empty(await templates.Search("Flu", C, U));
        Assert.Null(await templates.GetById(flu.PrescriptionTemplateId!.Value, C, U));
        Assert.NotNull(await templates.Upsert(Template("Flu"), C, U));
    }

    [Fact]
    public async Task FollowUpTemplatesOfTheOperationComeBeforeThoseOfItsCategory()
    {
        var templates = f.Get<IOperationFollowUpMessageTemplateService>();
        // Without Operation permissions the insert returns null, so the test grants Edit and View
        // before inserting again.
        Assert.Null(await templates.Insert(new OperationFollowUpMessageTemplateViewModel { OperationId = 1, DaysAfter = 1, MessageBody = "Hi" }, C, U));
        f.Grant(PartTypeEnum.Operation, PermissionTypeEnum.Edit);
        f.Grant(PartTypeEnum.Operation, PermissionTypeEnum.View);
        // With scope Category the template is stored against the category only, and its
        // OperationId is cleared to null.
        var category = await templates.Insert(new OperationFollowUpMessageTemplateViewModel { Scope = "Category", OperationId = 1, OperationCategoryId = 1, DaysAfter = 1, MessageBody = "Skin care" }, C, U);
        var own = await templates.Insert(new OperationFollowUpMessageTemplateViewModel { OperationId = 1, OperationCategoryId = 1, DaysAfter = 7, MessageBody = "Laser check" }, C, U);
        Assert.Equal(((int?)null, (int?)1), (category.OperationId, category.OperationCategoryId));
        // GetForOperation lists the operation's own template before the category's. Inactive and
        // deleted templates drop out.
        Assert.Equal(["Laser check", "Skin care"], (await templates.GetForOperation(1, C, U)).Select(t => t.MessageBody));

        own.IsActive = false;
        await templates.Edit(own, C, U);
        Assert.Equal("Skin care", Assert.Single(await templates.GetForOperation(1, C, U)).MessageBody);
        Assert.True(await templates.Delete(category.OperationFollowUpMessageTemplateId!.Value, C, U));
        Assert.Empty(await templates.GetForOperation(1, C, U));
    }

    [Fact]
    public async Task RecordIsSavedWhenTheFeedbackMessageCannotBeSent()
    {
        await smm.App.StopAsync(); // nothing listens at the address any more
        // The feedback config asks for a message on save through the configured channel, but the
        // server is stopped, so the send fails.
        f.Seed(new ClinicConfig { ClinicId = C, ConfigId = ClinicConfigTypeEnum.OperationRecordFeedback, ConfigJson = JsonSerializer.Serialize(new OperationRecordFeedbackConfig
            { By = HealthyPlusPostTypeEnum.WhatsApp, FeedBackMessage = "Thank you", SMMControlAccessToken = "token", SMMControlInstanceId = "instance" }) });

        // Insert still returns the record, and the table holds it next to the seeded one.
        Assert.NotNull(await f.Get<IOperationRecordService>().Insert(new OperationRecordViewModel
            { OperationDate = DateTime.UtcNow, PatientId = 1, DoctorId = 1, OperationId = 1, ClinicBranchId = ClinicFixture.BranchId, Count = 1, Cost = 100 }, C, U));
        Assert.Equal(2, f.Db.OperationRecords.Count());
    }

    [Fact]
    public async Task DueFollowUpIsSentOnceWithItsPlaceholdersAndACancelledOneNever()
    {
        // The instance goes through the create, QR and scan steps before the config names it.
        var instance = smm.State.CreateInstance("token");
        smm.State.EnsureQr(instance, "token");
        smm.State.Scan(instance);
        f.Seed(new ClinicConfig { ClinicId = C, ConfigId = ClinicConfigTypeEnum.OperationRecordFeedback, ConfigJson = JsonSerializer.Serialize(
            new OperationRecordFeedbackConfig { By = HealthyPlusPostTypeEnum.WhatsApp, CultureInfo = "en-US", SMMControlAccessToken = "token", SMMControlInstanceId = instance }) });
        f.Grant(PartTypeEnum.Notification, PermissionTypeEnum.UpdateNotification);
        f.Grant(PartTypeEnum.Notification, PermissionTypeEnum.View);
        var messages = f.Get<IOperationRecordScheduledMessageService>();

        // Scheduling a second message for the same record cancels the first, so only the second
        // one is active.
        var first = await messages.Schedule(new ScheduleOperationFollowUpMessageModel { OperationRecordId = 1, DaysAfter = 3, Message = "old" }, C, U);
        var second = await messages.Schedule(new ScheduleOperationFollowUpMessageModel { OperationRecordId = 1, DaysAfter = 3, Message = "{1}, how is your {2} with {3} of {4}?" }, C, U);
        Assert.Equal(second.OperationRecordScheduledMessageId, (await messages.GetActiveForOperationRecord(1, C, U)).OperationRecordScheduledMessageId);
        // ExecuteUpdateAsync writes straight to the database. It moves every scheduled message a
        // minute into the past, so all pending ones are due.
        await f.Db.OperationRecordScheduledMessages.ExecuteUpdateAsync(s => s.SetProperty(m => m.ScheduledSendAtUtc, DateTime.UtcNow.AddMinutes(-1)));
        // Processing twice still sends one message, because a sent message is not picked up again.
        await messages.ProcessDueMessagesAsync(CancellationToken.None);
        await messages.ProcessDueMessagesAsync(CancellationToken.None);

        var sent = Assert.Single(smm.State.Messages);
        // The placeholders take the patient name, operation, doctor and record date, with the date
        // in long form from the config's en-US culture. The mobile 01001234567 is sent as
        // 201001234567.
        Assert.Equal(("201001234567", "Mona Ali, how is your Laser with Dr. Sami of Thursday, 05 March 2026?"), (sent.Number, sent.Message));
        Assert.Equal(OperationRecordScheduledMessageStatusEnum.Cancelled, f.Db.OperationRecordScheduledMessages.AsNoTracking().Single(m => m.OperationRecordScheduledMessageId == first.OperationRecordScheduledMessageId).Status);
        // With its only active message sent, the record has none active.
        Assert.Null(await messages.GetActiveForOperationRecord(1, C, U));

        // A message cancelled before it is due is never sent. The second Cancel returns false, and
        // processing leaves the server with only the earlier message.
        var third = await messages.Schedule(new ScheduleOperationFollowUpMessageModel { OperationRecordId = 1, DaysAfter = 0, Message = "again" }, C, U);
        Assert.True(await messages.Cancel(third.OperationRecordScheduledMessageId, C, U));
        Assert.False(await messages.Cancel(third.OperationRecordScheduledMessageId, C, U));
        await f.Db.OperationRecordScheduledMessages.ExecuteUpdateAsync(s => s.SetProperty(m => m.ScheduledSendAtUtc, DateTime.UtcNow.AddMinutes(-1)));
        await messages.ProcessDueMessagesAsync(CancellationToken.None);
        Assert.Single(smm.State.Messages);
    }
}

/// <summary>
/// Treatment records themselves: record, pay, refund, print and export.
/// </summary>
public class OperationRecordCoreTests : IDisposable
{
    private const int C = ClinicFixture.ClinicId;
    private const string U = ClinicFixture.UserId;
    private readonly ClinicFixture f = new();

    /// <summary>
    /// Every test starts from two doctors, one patient and an operation that costs 100.
    /// </summary>
    public OperationRecordCoreTests() => f.Seed(
        new Doctor { DoctorId = 1, ClinicId = C, Name = "Dr. Sami" }, new Doctor { DoctorId = 2, ClinicId = C, Name = "Dr. Lina" },
        new Patient { PatientId = 1, ClinicId = C, Code = 5, FullName = "Mona Adel", Mobile = "01000000000" },
        new Operation { OperationId = 1, ClinicId = C, Name = "Laser session", Cost = 100, IsActive = true });

    public void Dispose() => f.Dispose();

    private IOperationRecordService Records => f.Get<IOperationRecordService>();

    /// <summary>
    /// Each model is two sessions at 100, which is 200 before any item discount.
    /// </summary>
    private static OperationRecordViewModel Model(int doctorId = 1, float discount = 0) => new()
    {
        OperationDate = DateTime.UtcNow, PatientId = 1, DoctorId = doctorId, OperationId = 1, ClinicBranchId = ClinicFixture.BranchId,
        Count = 2, Cost = 100, ItemDiscountValue = discount
    };

    [Fact]
    public async Task RecordIsSavedFoundTotalledEditedMarkedAndDeleted()
    {
        // The discount needs this permission; 2 × 100 − 20 = 180.
        f.Grant(PartTypeEnum.OperationRecord, PermissionTypeEnum.DiscountPermission);
        var saved = await Records.Insert(Model(discount: 20), C, U);
        Assert.Equal(180, saved!.FinalTotal);
        // InsertList saves a second record without a discount. Search then finds two, and
        // SearchTotal adds 180 + 200 = 380. The test reads that total by reflection because it
        // comes back as an anonymous object.
        Assert.True(await Records.InsertList([Model()], C, U));

        var found = await Records.Search(new OperationRecordSearchModel(), C, U);
        Assert.Equal(2, found.Total);
        object totals = await Records.SearchTotal(new OperationRecordSearchModel(), C, U);
        Assert.Equal(380f, totals.GetType().GetProperty("FinalTotal")!.GetValue(totals));

        saved.Notes = "second visit";
        Assert.Equal("second visit", (await Records.Edit(saved, C, U))!.Notes);
        // ChangeIsDoctorCase sets the flag on the stored record. Delete then leaves only the
        // InsertList record.
        Assert.True(await Records.ChangeIsDoctorCase(saved.OperationRecordId!.Value, true, C, U));
        Assert.True(f.Db.OperationRecords.Single(s => s.OperationRecordId == saved.OperationRecordId).IsDoctorCase);

        Assert.True(await Records.Delete(saved.OperationRecordId.Value, C, U));
        Assert.Single(f.Db.OperationRecords);
    }

    [Fact]
    public async Task DrugsAndLaserPulsesAreBookedOnSave()
    {
        // The drug unit costs 5 and the device is a laser. Saving 3 units and 300 pulses books a
        // consumable of 3 × 5 = 15 and a laser row with 300 pulses out, and it locks the drug.
        f.Seed(new Drug { DrugId = 1, ClinicId = C, Name = "Gel", DrugUnit = [new DrugUnit { DrugUnitId = 1, Cost = 5, Unit = new() { ClinicId = C } }] },
            new HealthyPlusModel.DeviceSection.Device { DeviceId = 1, ClinicId = C, Name = "Diode", DeviceTypeId = (int)DeviceTypeEnum.Laser });
        var model = Model();
        model.OperationRecordDrug = [new OperationRecordDrugViewModel { DrugId = 1, DrugUnitId = 1, ClinicStockId = ClinicFixture.StockId, Count = 3 }];
        model.DeviceId = 1;
        model.DeviceLaserCount = 300;

        var saved = await Records.Insert(model, C, U);
        Assert.Equal(15, f.Db.OperationRecordConsumables.Single().Price);
        Assert.Equal(300, f.Db.DeviceLasers.Single().PlusesOut);
        Assert.True(f.Db.Drugs.Single().IsLock);

        // Editing to device 2 moves the existing laser row to that device rather than adding a
        // second row.
        f.Seed(new HealthyPlusModel.DeviceSection.Device { DeviceId = 2, ClinicId = C, Name = "Alex", DeviceTypeId = (int)DeviceTypeEnum.Laser });
        saved!.DeviceId = 2;
        await Records.Edit(saved, C, U);
        Assert.Equal(2, f.Db.DeviceLasers.AsNoTracking().Single().DeviceId);
    }

    [Fact]
    public async Task DiscountAboveTheTotalOrWithoutThePermissionIsRefused()
    {
        // Without the permission any discount throws. With it, 250 is above the total of 200 and
        // also throws. Neither attempt saves a record.
        await Assert.ThrowsAsync<Exception>(() => Records.Insert(Model(discount: 20), C, U));
        f.Grant(PartTypeEnum.OperationRecord, PermissionTypeEnum.DiscountPermission);
        await Assert.ThrowsAsync<Exception>(() => Records.Insert(Model(discount: 250), C, U));
        Assert.Empty(f.Db.OperationRecords);
    }

    [Fact]
    public async Task BundleSessionIsTakenOnSaveAndGivenBackOnDelete()
    {
        // The bundle item allows 3 sessions of operation 1 at 80 each, and the patient owns the
        // bundle.
        f.Seed(new Bundle { BundleId = 1, ClinicId = C, Name = "Five sessions", TotalPrice = 400 },
            new BundleItem { BundleItemId = 1, BundleId = 1, ClinicId = C, OperationId = 1, Count = 3, Price = 80 },
            new PatientBundle { PatientBundleId = 1, ClinicId = C, BundleId = 1, PatientId = 1, ClinicBranchId = 1, PurchaseDate = DateTime.UtcNow });
        var model = Model();
        model.PatientBundleConsuming = new PatientBundleConsumingViewModel { PatientBundleId = 1, BundleItemId = 1 };

        // The record's two sessions come from the bundle, which marks the record paid. A second
        // such save would need 4 of the 3 sessions, so it throws.
        var saved = await Records.Insert(model, C, U);
        Assert.Equal(2, f.Db.PatientBundleConsumings.Single().Consuming);
        Assert.True(f.Db.OperationRecords.Single().IsPaid);
        await Assert.ThrowsAsync<Exception>(() => Records.Insert(model, C, U)); // 2 + 2 > 3

        // DeleteCore gives the sessions back and removes the consumption row and the record's
        // receipts.
        Assert.True(await Records.DeleteCore(saved!.OperationRecordId!.Value, C, U));
        Assert.Empty(f.Db.PatientBundleConsumings);
        Assert.Empty(f.Db.OperationRecordReceipts);
    }

    [Fact]
    public async Task SessionsComeOnlyFromTheRecordPatientsBundleOrTransferForTheItemsOperation()
    {
        // The bundle has items for both operations, but the transfer moves one session of item 1,
        // which is operation 1, to patient 2.
        f.Seed(new Patient { PatientId = 2, ClinicId = C, FullName = "Karim" }, new Operation { OperationId = 2, ClinicId = C, Name = "Chemical peel" },
            new Bundle { BundleId = 1, ClinicId = C, Name = "Three sessions", TotalPrice = 240 },
            new BundleItem { BundleItemId = 1, BundleId = 1, ClinicId = C, OperationId = 1, Count = 3, Price = 80 },
            new BundleItem { BundleItemId = 2, BundleId = 1, ClinicId = C, OperationId = 2, Count = 3, Price = 80 });
        f.Seed(new PatientBundle { PatientBundleId = 1, ClinicId = C, BundleId = 1, PatientId = 1, ClinicBranchId = 1, PurchaseDate = DateTime.UtcNow },
            new PatientBundleItemTransfer { PatientBundleItemTransferId = 1, ClinicId = C, CreatedId = U, PatientBundleId = 1, BundleItemId = 1, PatientId = 2, ClinicBranchId = 1, TransferValue = 1 });
        OperationRecordViewModel Taking(int patientId, int operationId, bool transfer = false)
        {
            var model = Model();
            (model.PatientId, model.OperationId, model.Count) = (patientId, operationId, 1);
            if (transfer) model.PatientBundleItemTransferConsuming = new() { PatientBundleItemTransferId = 1 };
            else model.PatientBundleConsuming = new PatientBundleConsumingViewModel { PatientBundleId = 1, BundleItemId = 1 };
            return model;
        }

        async Task Refused(OperationRecordViewModel model)
        {
            await Assert.ThrowsAsync<Exception>(() => Records.Insert(model, C, U));
            f.Db.ChangeTracker.Clear(); // as a new request would start
        }

        // Each refused case breaks one rule. Patient 2 does not own the bundle, item 1 is not for
        // operation 2, the transfer is not to patient 1, and the transfer's item is not for
        // operation 2.
        await Refused(Taking(2, 1));
        await Refused(Taking(1, 2));
        await Refused(Taking(1, 1, transfer: true));
        await Refused(Taking(2, 2, transfer: true));
        Assert.Empty(f.Db.OperationRecords);
        // Two saves from the bundle and one from the transfer use up all three sessions of item 1.
        Assert.NotNull(await Records.Insert(Taking(1, 1), C, U));
        Assert.NotNull(await Records.Insert(Taking(2, 1, transfer: true), C, U));
        Assert.NotNull(await Records.Insert(Taking(1, 1), C, U));
        var used = JsonSerializer.SerializeToElement((await Records.Search(new OperationRecordSearchModel(), C, U)).Data).EnumerateArray()
            .Select(d => d.GetProperty("BundleInfo")).First(b => b.GetProperty("Type").GetString() == "Bundle").GetProperty("UsedBundleItem");
        Assert.Equal((2d, 0d), (used.GetProperty("Consumed").GetDouble(), used.GetProperty("Remaining").GetDouble())); // 3 - 2 used - 1 transferred
    }

    [Fact]
    public async Task RestrictedDoctorSeesOnlyTheirRecords()
    {
        // The clinic user is then restricted to doctor 2. After that, search shows only doctor 2's
        // record, and editing doctor 1's record returns null.
        await Records.Insert(Model(doctorId: 1), C, U);
        await Records.Insert(Model(doctorId: 2), C, U);
        f.Db.ClinicUsers.Single().RestrictedDoctorId = 2;
        f.Db.SaveChanges();

        var found = await Records.Search(new OperationRecordSearchModel(), C, U);
        Assert.Equal(1, found.Total);
        var other = await Records.GetById(f.Db.OperationRecords.Single(s => s.DoctorId == 1).OperationRecordId, C, U);
        Assert.Null(await Records.Edit(other!, C, U));
    }

    [Fact]
    public async Task PaymentAllocationIsRepairedFromThePatientsUnusedMoney()
    {
        // The record owes 200. FixPaymentAllocation takes all 150 of transaction 1 and 50 of
        // transaction 2, which pays the record in full, so it then lists two payments.
        var saved = await Records.Insert(Model(), C, U);
        f.Seed(new PatientMoneyTransaction { PatientMoneyTransactionId = 1, ClinicId = C, CreatedId = U, PatientId = 1, ClinicBranchId = 1, PayCash = 150, TransactionDate = DateTime.UtcNow.AddDays(-1) },
            new PatientMoneyTransaction { PatientMoneyTransactionId = 2, ClinicId = C, CreatedId = U, PatientId = 1, ClinicBranchId = 1, PayCash = 100, TransactionDate = DateTime.UtcNow });
        var id = saved!.OperationRecordId!.Value;

        await Records.FixPaymentAllocation(id, C, U);

        Assert.Equal([150f, 50f], f.Db.OperationRecordReceipts.OrderBy(r => r.PatientMoneyTransactionId).Select(r => r.Paid).ToList());
        Assert.True(f.Db.OperationRecords.Single().IsPaid);
        Assert.Equal(2, ((System.Collections.IList)await Records.GetPaymentsOfOperationRecord(id, C, U)).Count);
    }

    [Fact]
    public async Task ReceiptIsReturnedUpToWhatWasPaidAndAFullRefundCancelsTheProcedure()
    {
        // One transaction of 200 is allocated to pay the record, which leaves a single receipt to
        // return money from.
        var saved = await Records.Insert(Model(), C, U);
        var id = saved!.OperationRecordId!.Value;
        f.Seed(new PatientMoneyTransaction { PatientMoneyTransactionId = 1, ClinicId = C, CreatedId = U, PatientId = 1, ClinicBranchId = 1, PayCash = 200, TransactionDate = DateTime.UtcNow });
        await Records.FixPaymentAllocation(id, C, U);
        var receiptId = f.Db.OperationRecordReceipts.Single().OperationRecordReceiptId;
        var returns = f.Get<IReturnedOperationRecordReceiptService>();
        ReturnedOperationRecordReceiptViewModel Return(float money) => new()
        { OperationRecordReceiptId = receiptId, ClinicBranchId = 1, ClinicLockerId = ClinicFixture.LockerId, Money = money };

        // A return of 250 exceeds the 200 paid and returns null. After a return of 50, 150 can
        // still be returned and the record is no longer paid.
        Assert.Null(await returns.Insert(Return(250), C, U));
        Assert.NotNull(await returns.Insert(Return(50), C, U));
        Assert.Equal(150, await returns.GetMaxReturnableAmountByReceipt(receiptId, C));
        Assert.False(f.Db.OperationRecords.Single().IsPaid);

        // Kept, a bundle's share goes back to the bundle: the whole price of 2 x 100 is due again, no cash comes back.
        f.Db.Operations.Single().Cost = 100;
        f.Seed(new Bundle { BundleId = 1, ClinicId = C, Name = "Sessions", TotalPrice = 400 },
            new PatientBundle { PatientBundleId = 1, ClinicId = C, BundleId = 1, PatientId = 1, ClinicBranchId = 1, PurchaseDate = DateTime.UtcNow },
            new OperationRecordReceipt { ClinicId = C, CreatedId = U, OperationRecordId = id, PatientBundleId = 1, Paid = 200 });
        // Without cancelling, the added bundle receipt of 200 goes back to the bundle. So 200 is
        // due again and nothing goes to the balance. The 50 owed is 200 less the 150 in cash still
        // held.
        var kept = await Records.RefundFullProcedure(new RefundFullProcedureModel
        { OperationRecordId = id, ClinicBranchId = 1, ClinicLockerId = ClinicFixture.LockerId, TransactionDate = DateTime.UtcNow }, C, U);
        Assert.Equal((200f, 0f, 50f), (kept.NewDueAfterBundle, kept.RefundToBalance, kept.OwedByPatient));

        // Cancelling refunds the remaining 150 to the patient's balance, marks the record returned
        // and leaves nothing returnable on the receipt.
        var refund = await Records.RefundFullProcedure(new RefundFullProcedureModel
        { OperationRecordId = id, CancelProcedure = true, ClinicBranchId = 1, ClinicLockerId = ClinicFixture.LockerId, TransactionDate = DateTime.UtcNow }, C, U);
        Assert.Equal(150, refund.RefundToBalance);
        Assert.True(f.Db.OperationRecords.Single().IsReturned);
        Assert.Equal(0, await returns.GetMaxReturnableAmountByReceipt(receiptId, C));
    }

    [Fact]
    public async Task ReceiptPdfHoldsThePatientAndTheAmount()
    {
        var saved = await Records.Insert(Model(), C, U);
        // The receipt shows the patient's name and the total of 2 × 100, written with two
        // decimals.
        var path = await Records.PrintOperationRecordReceipt(saved!.OperationRecordId!.Value, C, U);

        using var pdf = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        var text = Text(pdf.Pages[0]);
        Assert.Contains("Mona Adel", text);
        Assert.Contains("200.00", text);
        // Label and ticket printing are only checked to return a non-null result.
        Assert.NotNull(await Records.PrintOperationRecordLabel(saved.OperationRecordId.Value, C, U));
        Assert.NotNull(await Records.PrintOperationRecordTicket(saved.OperationRecordId.Value, C, U));
    }

    /// <summary>The page's text; strings in a Unicode (Identity-H) font are glyph ids, read back through its ToUnicode map.</summary>
    private static string Text(PdfPage page)
    {
        // The page's font resources, looked up by the name each Tf operator selects.
        var fonts = page.Resources.Elements.GetDictionary("/Font")!;
        var text = new System.Text.StringBuilder();
        // The map of the most recently selected font; while it is null, strings are taken as they
        // are.
        Dictionary<int, char>? map = null;
        foreach (var op in Operators(ContentReader.ReadContent(page)))
        {
            if (op.OpCode.Name == "Tf")
            {
                // Each ToUnicode line with three 4-digit hex codes maps the first code to the
                // character in the third; the middle code is not read.
                var toUnicode = fonts.Elements.GetDictionary(((CName)op.Operands[0]).Name)!.Elements.GetDictionary("/ToUnicode");
                map = toUnicode == null ? null : System.Text.RegularExpressions.Regex.Matches(
                        System.Text.Encoding.ASCII.GetString(toUnicode.Stream.UnfilteredValue), @"<([0-9A-Fa-f]{4})>\s*<[0-9A-Fa-f]{4}>\s*<([0-9A-Fa-f]{4})>")
                    .ToDictionary(m => Convert.ToInt32(m.Groups[1].Value, 16), m => (char)Convert.ToInt32(m.Groups[2].Value, 16));
            }
            foreach (var s in op.Operands.OfType<CString>())
                text.Append(map == null ? s.Value : string.Concat(s.Value.Chunk(2).Select(g => map.GetValueOrDefault(g[0] << 8 | g[1], '?')))).Append('\n');
        }
        return text.ToString();
    }

    /// <summary>
    /// Flattens the content tree depth-first into its operators in order, so each Tf is met before
    /// the strings it applies to.
    /// </summary>
    private static IEnumerable<COperator> Operators(CObject content) => content switch
    {
        COperator op => [op],
        CSequence seq => seq.SelectMany(Operators),
        _ => [],
    };

    [Fact]
    public async Task ReportExportListsTheRecords()
    {
        await Records.Insert(Model(), C, U);
        // The export's first record is on row 3: column 13 holds the patient's name and column 3
        // the total of 200.
        var path = await Records.ExportOperationRecordReport(new OperationRecordSearchModel(), C, U, "ar");

        using var book = new XLWorkbook(path);
        Assert.Equal("Mona Adel", book.Worksheet(1).Cell(3, 13).GetString());
        Assert.Equal(200, book.Worksheet(1).Cell(3, 3).GetDouble());
    }

    [Fact] // the rows come from SQL Server procedures (not run here); they go to the workbook
    public void StatisticsRowsGoToTheWorkbook()
    {
        var path = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.xlsx");
        // Exports rows that are already computed. For this single row, column 2 holds the name and
        // column 12 the transfer total.
        OperationRecordStatisticsService.ExportReportToExcel([new() { Id = 1, Name = "Dr. Sami", Number = 3, TotalPrice = 450, TotalTransfer = 20 }], path, "ar", "ByDoctor");
        using var book = new XLWorkbook(path);
        Assert.Equal("Dr. Sami", book.Worksheet(1).Cell(3, 2).GetString());
        Assert.Equal(20, book.Worksheet(1).Cell(3, 12).GetDouble());
    }
}
