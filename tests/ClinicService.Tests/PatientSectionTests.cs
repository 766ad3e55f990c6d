/*
 * Tests the patient side of the clinic services against a fresh ClinicFixture database. It covers
 * registration, pick lists, bulk import, company accounts and balances, summaries, logins, the
 * inactive report, notes and lookups. It also covers patient payments, money packages, and bundle
 * payments, transfers and returns. Tests seed rows directly, call a service, then check returned
 * values and the rows left behind, most often the cash book read in id order through CashBook.
 * Helpers Pat, Record, Due, SeedDues, SeedBundle, Cash, Payment and BundlePay build the shared
 * data, and the money tests trace how amounts are spread and how edits and deletes reverse each
 * posting.
 */
using System.Text.Json;
using ClinicModel.PatientSection;
using ClinicModel.PatientSection.Lookup;
using ClinicModel.PatientSection.PatientBundleSection;
using ClinicModel.PatientSection.PatientPackageSection;
using ClosedXML.Excel;
using ClinicService.PatientSection;
using ClinicService.PatientSection.Lookup;
using ClinicService.PatientSection.PatientBundleSection;
using ClinicService.PatientSection.PatientPackageSection;
using HealthyPlusCore.Enums;
using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Helpers;
using HealthyPlusCore.Interface;
using HealthyPlusCore.Models;
using HealthyPlusCore.Models.PatientSection;
using HealthyPlusCore.Models.PatientSection.PatientBundleSection;
using HealthyPlusModel.BundleSection;
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.Interface;
using HealthyPlusModel.MedicalStaffSection;
using HealthyPlusModel.OperationRecordSection;
using HealthyPlusModel.OperationSection;
using HealthyPlusModel.PatientSection;
using HealthyPlusModel.PatientSection.Lookup;
using HealthyPlusModel.PatientSection.PatientBundleSection;
using HealthyPlusModel.PatientSection.PatientPackageSection;
using HealthyPlusModel.StockTransactionSection.Sales;
using HealthyPlusModel.TuningSection;

namespace ClinicService.Tests;

public class PatientSectionTests : IDisposable
{
    /// <summary>
    /// Same fixture ids as elsewhere; each test constructs its own fixture and disposes it.
    /// </summary>
    private const int C = ClinicFixture.ClinicId;
    private const string U = ClinicFixture.UserId;
    private readonly ClinicFixture f = new();

    public void Dispose() => f.Dispose();

    /// <summary>
    /// Serializes a result with System.Text.Json so properties of results typed as object can be
    /// read by name.
    /// </summary>
    private static JsonElement Json(object? result) => JsonSerializer.SerializeToElement(result);

    /// <summary>
    /// Code equals the id, and the email is built from the id. Passing another clinicId creates a
    /// patient the services for clinic C must not reach.
    /// </summary>
    private static Patient Pat(int id, string name, int clinicId = C) =>
        new() { PatientId = id, ClinicId = clinicId, Code = id, FullName = name, FirstName = name, Email = $"p{id}@mail.test" };

    /// <summary>
    /// A treatment with one receipt of the given paid amount, so total minus paid is what the
    /// patient still owes on it.
    /// </summary>
    private static OperationRecord Record(int id, int patientId, DateTime date, float total, float paid) => new()
    {
        OperationRecordId = id, ClinicId = C, CreatedId = U, Code = id, PatientId = patientId, OperationId = 1, ClinicBranchId = ClinicFixture.BranchId, Doctor = new Doctor { ClinicId = C },
        OperationDate = date, FinalTotal = total, OperationRecordReceipt = [new OperationRecordReceipt { ClinicId = C, CreatedId = U, Paid = paid }],
    };

    /// <summary>
    /// Seeds one clinic config row of the given type with raw JSON, which switches features such as
    /// login, code editing and loyalty on.
    /// </summary>
    private void Config(ClinicConfigTypeEnum type, string json) => f.Seed(new ClinicConfig { ClinicId = C, ConfigId = type, ConfigJson = json });

    [Fact]
    public async Task PatientIsRegisteredFoundEditedWithItsCodeAndDeleted()
    {
        // EnableEditCode lets the edit below move the code from 70 to 71.
        Config(ClinicConfigTypeEnum.Patient, """{"EnableEditCode":true}""");
        var patients = f.Get<IPatientService>();

        var id = (await patients.Insert(new PatientViewModel { Code = 70, FullName = "Sara Adel", FirstName = "Sara", Mobile = "0100" }, C, U))!.PatientId!.Value;
        Assert.Equal(1, ((SearchResponseViewModel)await patients.Search(new PatientSearchModel { Name = "Sara" }, C)).Total);
        // SearchByTerm also matches on the mobile number.
        Assert.Single(Json(await patients.SearchByTerm("0100", null!, C, U)).EnumerateArray());

        var edited = (await patients.Edit(new PatientViewModel { PatientId = id, Code = 71, FullName = "Sara Omar", FirstName = "Sara" }, C, U))!;
        Assert.Equal((71, "Sara Omar"), (edited.Code, edited.FullName));
        Assert.Equal(71, (await patients.GetById(id, C, U))!.Code);
        Assert.True(await patients.Delete(id, C, U));
        Assert.Null(await patients.GetById(id, C, U));
        // The test expects GetAll on the patient service to throw.
        await Assert.ThrowsAsync<Exception>(() => patients.GetAll(C, U));
    }

    [Fact]
    public async Task PickListPutsTheIncludedPatientsFirstOnceThenMatchesWithTheirPlaces()
    {
        var omar = Pat(2, "Omar");
        omar.Country = new Country { CountryId = 1, NameEn = "Egypt" };
        f.Seed(Pat(1, "Mona"), omar, Pat(3, "Mazen"));
        // The second argument is the id of a patient to include. Patient 2 comes first and appears
        // once; the matching patients follow, here 3 before 1.
        var list = Json(await f.Get<IPatientService>().SearchByTerm("M", "2", C, U));

        Assert.Equal([2, 3, 1], list.EnumerateArray().Select(p => p.GetProperty("PatientId").GetInt32()));
        // The included patient carries its Country navigation in the result.
        Assert.Equal("Egypt", list[0].GetProperty("Country").GetProperty("NameEn").GetString());
    }

    [Fact] // bulk import
    public async Task BulkImportNumbersTheRowsInTurnAndStoresNoneWhenARowIsRefused()
    {
        f.Seed(Pat(1, "Old"));
        var patients = f.Get<IPatientService>();

        // A code given in the list is not kept: numbering continues after the existing patient,
        // giving 1, 2, 3.
        Assert.True(await patients.InsertList([new() { FullName = "A", Code = 99 }, new() { FullName = "B" }], C, U));
        Assert.Equal([1, 2, 3], f.Db.Patients.OrderBy(p => p.Code).Select(p => p.Code));
        // The second row reuses existing PatientId 1, so the whole list is refused and the valid
        // first row is not stored either.
        Assert.False(await patients.InsertList([new() { FullName = "C" }, new() { PatientId = 1, FullName = "Old again" }], C, U));
        Assert.Equal(3, f.Db.Patients.Count());
    }

    [Fact]
    public async Task ChangingThePatientsCompanyMovesItsOpenBillsToThatCompanysAccount()
    {
        f.Seed(Pat(1, "Sara"), new Company { CompanyId = 1, ClinicId = C, Code = 1, Name = "Insurer" },
            new SalesBill { SalesBillId = 1, ClinicId = C, Code = 7, PatientId = 1, ClinicBranchId = ClinicFixture.BranchId, ClinicStockId = ClinicFixture.StockId, Total = 500, Discount = 120 },
            new SalesBill { SalesBillId = 2, ClinicId = C, Code = 8, PatientId = 1, ClinicBranchId = ClinicFixture.BranchId, ClinicStockId = ClinicFixture.StockId, Total = 90, IsPaid = true });
        var patients = f.Get<IPatientService>();

        // Setting the company posts one company charge for the unpaid bill: total 500 minus
        // discount 120 = 380. The bill already marked paid gets none.
        await patients.Edit(new PatientViewModel { PatientId = 1, Code = 1, FullName = "Sara", CompanyId = 1 }, C, U);
        var charge = Assert.Single(f.Db.CompanyMoneyTransactions); // the paid bill stays as it was settled
        Assert.Equal((1, 1, 380f), (charge.CompanyId, charge.SalesBillId, charge.In));

        // Clearing the company again removes that charge.
        await patients.Edit(new PatientViewModel { PatientId = 1, Code = 1, FullName = "Sara" }, C, U);
        Assert.Empty(f.Db.CompanyMoneyTransactions);
    }

    [Fact]
    public async Task SummaryAddsUpThePatientsSessionsBillsAndPayments()
    {
        f.Seed(new Operation { OperationId = 1, ClinicId = C, Code = 1, Name = "Filling" }, Pat(1, "Sara"), Pat(2, "Omar"), Pat(3, "Elsewhere", 2));
        f.Seed(Record(1, 1, new DateTime(2026, 1, 5), 300, 300), Record(2, 1, new DateTime(2026, 2, 5), 200, 50), Record(3, 2, new DateTime(2026, 2, 5), 900, 0),
            new SalesBill { SalesBillId = 1, ClinicId = C, Code = 1, PatientId = 1, ClinicBranchId = ClinicFixture.BranchId, ClinicStockId = ClinicFixture.StockId, Total = 100, Discount = 10,
                SalesBillReceipt = [new SalesBillReceipt { ClinicId = C, Paid = 40 }] });
        var patients = f.Get<IPatientService>();

        // Sessions covers patient 1's two treatments only. Totals are 300 + 200 = 500 and paid 300
        // + 50 = 350, leaving 150; record 3 belongs to patient 2.
        var sessions = Json(await patients.PatientSummary(1, C, U));
        Assert.Equal(["Filling", "Filling"], sessions.GetProperty("Sessions").EnumerateArray().Select(s => s.GetProperty("Operation").GetString()));
        Assert.Equal((500f, 350f, 150f), (sessions.GetProperty("Total").GetSingle(), sessions.GetProperty("Paid").GetSingle(), sessions.GetProperty("Remaining").GetSingle()));

        var account = Json(await patients.PatientSummary(new PatientSummarySearchModel { PatientId = 1, Type = PatientSummaryTypeEnum.Account }, C, U));
        // The account view adds the bill net of discount, 100 − 10 = 90, giving 590. Its receipt
        // of 40 brings paid to 390, leaving 200.
        Assert.Equal((590f, 390f, 200f), (account.GetProperty("Total").GetSingle(), account.GetProperty("Paid").GetSingle(), account.GetProperty("Remaining").GetSingle()));
        // Patient 3 belongs to clinic 2, so the summary for clinic C is null.
        Assert.Null(await patients.PatientSummary(3, C, U));
    }

    [Fact]
    public async Task LoginIsSetOnlyWhenTheClinicAllowsItThenChangedRemovedAndRevived()
    {
        f.Seed(Pat(1, "Sara"));
        var patients = f.Get<IPatientService>();
        var login = new SetPatientLoginCreditional { PatientId = 1, Username = "Sara1", Password = "first-pw" };

        // Without the patient config row the login is refused.
        Assert.False(await patients.SetLoginCreditional(login, C, U));
        Config(ClinicConfigTypeEnum.Patient, """{"EnableLogin":true}""");
        Assert.True(await patients.SetLoginCreditional(login, C, U));
        // The user name comes back lowercased on the patient's PatientUserObj.
        Assert.Equal("sara1", Json((await patients.GetById(1, C, U))!.PatientUserObj).GetProperty("UserName").GetString());

        Assert.True(await patients.ChangePassword(new ChangePatientLoginCreditional { PatientId = 1, NewPassword = "second-pw" }, C, U));
        var user = f.Db.PatientUsers.Single();
        Assert.True(IdentityHelper.VerifyPassword(user.PasswordHash, "second-pw"));
        Assert.True(await patients.DeletePatientUser(1, C, U));
        // Deleting the login hides it from GetById while the row stays.
        Assert.Null((await patients.GetById(1, C, U))!.PatientUserObj);
        Assert.True(await patients.SetLoginCreditional(login, C, U));
        // Setting the login again revives the same row instead of adding one: there is still a
        // single row, now not deleted.
        Assert.False(f.Db.PatientUsers.Single().IsDeleted);
    }

    [Fact]
    public async Task InactivePatientsAreThoseWithNoTreatmentSinceTheCutoffAndExport()
    {
        f.Seed(new Operation { OperationId = 1, ClinicId = C, Code = 1, Name = "Filling" }, Pat(1, "Gone"), Pat(2, "Recent"), Pat(3, "Never"));
        // Patient 1's only treatment was 8 months ago, patient 2 also has one 3 days ago, and
        // patient 3 has none.
        f.Seed(Record(1, 1, DateTime.UtcNow.AddMonths(-8), 300, 100), Record(2, 2, DateTime.UtcNow.AddMonths(-8), 100, 100), Record(3, 2, DateTime.UtcNow.AddDays(-3), 100, 100));
        var patients = f.Get<IPatientService>();

        // With a 5-month cutoff only patient 1 counts; patient 3, who never had a treatment, is
        // not listed. The row carries that patient's cost of 300 and paid 100.
        var report = (await patients.InactivePatient(new InactivePatientSearchModel { InactiveMonths = 5 }, C, U))!;
        var row = Json(report.Data)[0];
        Assert.Equal((1, "Gone", 300f, 100f), (report.Total, row.GetProperty("FullName").GetString(), row.GetProperty("TotalCost").GetSingle(), row.GetProperty("TotalPaid").GetSingle()));
        Assert.Equal(0, (await patients.InactivePatient(new InactivePatientSearchModel { InactiveMonths = 12 }, C, U))!.Total);
        // A 12-month cutoff excludes the 8-month-old treatment; TotalPaidFrom 150 excludes patient
        // 1 whose paid total is 100.
        Assert.Equal(0, (await patients.InactivePatient(new InactivePatientSearchModel { InactiveMonths = 5, TotalPaidFrom = 150 }, C, U))!.Total);

        // Export uses a default search model and still lists the same patient at row 3, column 3.
        using var workbook = new XLWorkbook(await patients.ExportInactivePatientReport(new InactivePatientSearchModel(), C, U, "en"));
        Assert.Equal("Gone", workbook.Worksheet(1).Cell(3, 3).GetString());
    }

    [Fact]
    public async Task PatientNotesAreAddedListedPinnedFirstEditedAndDeleted()
    {
        f.Seed(Pat(1, "Sara"), Pat(2, "Elsewhere", 2));
        var notes = f.Get<IPatientNoteService>();

        // A note that is only whitespace is refused, as is a note for another clinic's patient.
        Assert.Null(await notes.Insert(new PatientNoteViewModel { PatientId = 1, Note = "  " }, C, U));
        Assert.Null(await notes.Insert(new PatientNoteViewModel { PatientId = 2, Note = "x" }, C, U));
        await notes.Insert(new PatientNoteViewModel { PatientId = 1, Note = " allergic " }, C, U);
        var pinned = (await notes.Insert(new PatientNoteViewModel { PatientId = 1, Note = "call first", IsPinned = true }, C, U))!;
        // Pinned notes are listed first, and the stored text is trimmed, so " allergic " reads
        // back as "allergic".
        Assert.Equal(["call first", "allergic"], (await notes.GetByPatientId(1, C)).Select(n => n.Note));

        pinned.Note = "call before";
        Assert.Equal("call before", (await notes.Edit(pinned, C, U))!.Note);
        Assert.True(await notes.Delete(pinned.PatientNoteId!.Value, C, U));
        Assert.Single(await notes.GetByPatientId(1, C));
    }

    [Fact]
    public async Task ReceptionNotesAreAddedListedPinnedFirstEditedAndDeleted()
    {
        f.Seed(Pat(1, "Sara"), Pat(2, "Elsewhere", 2));
        var notes = f.Get<IReceptionNoteService>();

        // A note for the other clinic's patient is refused.
        Assert.Null(await notes.Insert(new ReceptionNoteViewModel { PatientId = 2, Note = "x" }, C, U));
        await notes.Insert(new ReceptionNoteViewModel { PatientId = 1, Note = "late" }, C, U);
        var pinned = (await notes.Insert(new ReceptionNoteViewModel { PatientId = 1, Note = " VIP ", IsPinned = true }, C, U))!;
        // The pinned note comes first and is trimmed to "VIP".
        Assert.Equal(["VIP", "late"], (await notes.GetByPatientId(1, C))!.Select(n => n.Note));

        pinned.Note = "VIP guest";
        Assert.Equal("VIP guest", (await notes.Edit(pinned, C, U))!.Note);
        Assert.True(await notes.Delete(pinned.ReceptionNoteId!.Value, C, U));
        Assert.Single((await notes.GetByPatientId(1, C))!);
    }

    [Fact]
    public async Task LookupsAreAddedListedAndDeleted()
    {
        await Crud(f.Get<ICompanyService>(), new CompanyViewModel { Name = "Insurer" });
        await Crud(f.Get<IOccupationService>(), new OccupationViewModel { Name = "Teacher" });
        await Crud(f.Get<ISurnameService>(), new SurnameViewModel { Name = "Adel" });
        await Crud(f.Get<IPatientClassificationService>(), new PatientClassificationViewModel { Name = "VIP" });
        await Crud(f.Get<IPatientVisaTypeService>(), new PatientVisaTypeViewModel { Name = "Mastercard" });
    }

    /// <summary>
    /// Runs insert, list and delete against any lookup service. The first code is expected to be 1,
    /// and the row id is read by reflection from the view model property named after the entity
    /// type plus "Id", such as CompanyId for Company.
    /// </summary>
    private static async Task Crud<TE, TV>(IBaseBusinessService<TE, TV> service, TV model)
        where TE : class, IClinicInterface, IUserOperationInterface where TV : class, ICodeInterface
    {
        var added = (await service.Insert(model, C, U))!;
        Assert.Equal(1, added.Code);
        Assert.Single(await service.GetAll(C, U));
        Assert.True(await service.Delete((int)typeof(TV).GetProperty(typeof(TE).Name + "Id")!.GetValue(added)!, C, U));
        Assert.Empty(await service.GetAll(C, U));
    }

    /// <summary>
    /// A company payment of the given amount into the fixture locker; Out on the company account is
    /// money paid to the clinic.
    /// </summary>
    private CompanyMoneyTransactionViewModel Payment(float amount) =>
        new() { CompanyId = 1, Out = amount, ClinicBranchId = ClinicFixture.BranchId, ClinicLockerId = ClinicFixture.LockerId };

    [Fact]
    public async Task CompanyPaymentGoesToTheCashBookAndTheAccountAndDeletingTakesItBack()
    {
        f.Seed(new Company { CompanyId = 1, ClinicId = C, Code = 1, Name = "Insurer" });
        var account = f.Get<ICompanyMoneyTransactionService>();

        // Without a locker the payment is refused.
        Assert.Null(await account.Insert(new CompanyMoneyTransactionViewModel { CompanyId = 1, Out = 300, ClinicBranchId = ClinicFixture.BranchId }, C, U));
        var paid = (await account.Insert(Payment(300), C, U))!;
        // The company's Out shows in the cash book as In, with type CompanyPaymentToClinic.
        Assert.Equal((300f, 0f, ClinicMoneyTransactionTypeEnum.CompanyPaymentToClinic), f.Db.ClinicMoneyTransactions.Select(t => ValueTuple.Create(t.In, t.Out, t.TransactionTypeId)).Single());
        Assert.Equal(1, (await account.Search(new CompanyMoneyTransactionsSearchModel { CompanyId = 1 }, C, U)).Total);

        paid.Out = 250;
        await account.Edit(paid, C, U);
        // Editing the amount updates the linked cash book row in place.
        Assert.Equal(250f, f.Db.ClinicMoneyTransactions.Single().In);
        Assert.Equal(250f, Json(await account.Statistics(new CompanyMoneyTransactionsSearchModel { CompanyId = 1 }, C, U)).GetProperty("TotalOut").GetSingle());
        paid.Out = 0;
        Assert.NotNull(await account.Edit(paid, C, U));
        // Out set to 0 unlinks and drops the cash book row, while the company transaction stays.
        Assert.Null(f.Db.CompanyMoneyTransactions.Single().ClinicMoneyTransactionId);
        // Deleting the transaction leaves both tables empty.
        Assert.True(await account.Delete(paid.CompanyMoneyTransactionId!.Value, C, U));
        Assert.Empty(f.Db.ClinicMoneyTransactions);
        Assert.Empty(f.Db.CompanyMoneyTransactions);
    }

    [Fact]
    public async Task CompanyPaymentPaysItsPatientsBillsThenTreatmentsOldestFirstAndThenCannotBeDeleted()
    {
        var patient = Pat(1, "Sara");
        patient.CompanyId = 1;
        f.Seed(new Company { CompanyId = 1, ClinicId = C, Code = 1, Name = "Insurer" }, new Operation { OperationId = 1, ClinicId = C, Code = 1, Name = "Filling" }, patient);
        f.Seed(new SalesBill { SalesBillId = 1, ClinicId = C, Code = 1, PatientId = 1, ClinicBranchId = ClinicFixture.BranchId, ClinicStockId = ClinicFixture.StockId, Total = 500, Discount = 120 },
            Record(1, 1, new DateTime(2026, 1, 5), 200, 0), Record(2, 1, new DateTime(2026, 2, 5), 200, 0));
        var account = f.Get<ICompanyMoneyTransactionService>();

        // 500 goes to the patient's open bill first: 500 − 120 = 380 marks it paid. The remaining
        // 120 goes to the oldest treatment.
        var paid = (await account.Insert(Payment(500), C, U))!;
        Assert.True(f.Db.SalesBills.Single().IsPaid);
        // Ordered by record and receipt: record 1's seeded 0, the new 120, then record 2's seeded
        // 0.
        Assert.Equal([0f, 120f, 0f], f.Db.OperationRecordReceipts.OrderBy(r => r.OperationRecordId).ThenBy(r => r.OperationRecordReceiptId).Select(r => r.Paid));
        // A payment already applied to bills or treatments cannot be deleted.
        Assert.False(await account.Delete(paid.CompanyMoneyTransactionId!.Value, C, U));
        Assert.Single(f.Db.CompanyMoneyTransactions);

        // A payment that went to treatments alone cannot be deleted either.
        var second = (await account.Insert(Payment(100), C, U))!;
        // Record 1 still owes 200 − 120 = 80 and record 2 owes 200, so 100 splits as 80 + 20
        // across their receipts.
        Assert.Equal(100f, f.Db.OperationRecordReceipts.Where(r => r.CompanyMoneyTransactionId == second.CompanyMoneyTransactionId).Sum(r => r.Paid));
        Assert.False(await account.Delete(second.CompanyMoneyTransactionId!.Value, C, U));
    }

    [Fact]
    public async Task CompanyBalancesAreSummedAndFilteredByWhoOwesWhom()
    {
        f.Seed(new Company { CompanyId = 1, ClinicId = C, Code = 1, Name = "Owes" }, new Company { CompanyId = 2, ClinicId = C, Code = 2, Name = "Ahead" },
            new Company { CompanyId = 3, ClinicId = C, Code = 3, Name = "Quiet" });
        // Company 1 has In 500 and Out 200, a balance of +300. Company 2 has 100 and 400, a
        // balance of −300. Company 3 has no rows and a balance of 0.
        f.Seed(new CompanyMoneyTransaction { CompanyId = 1, ClinicId = C, In = 500, Out = 200 }, new CompanyMoneyTransaction { CompanyId = 2, ClinicId = C, In = 100, Out = 400 });
        var helper = f.Get<ICompaniesStatisticsHelper>();

        var all = (SearchResponseViewModel)(await helper.AllCompaniesStatistics(new CompanySummarySearchModel(), C))!;
        // The default list runs from the largest balance down: +300, 0, −300.
        Assert.Equal(["Owes", "Quiet", "Ahead"], Json(all.Data).EnumerateArray().Select(c => c.GetProperty("Name").GetString()));
        var credit = (SearchResponseViewModel)(await helper.AllCompaniesStatistics(new CompanySummarySearchModel { Type = CompanySummaryTypeEnum.Credit }, C))!;
        Assert.Equal("Owes", Json(credit.Data)[0].GetProperty("Name").GetString());
        var debit = (SearchResponseViewModel)(await helper.AllCompaniesStatistics(new CompanySummarySearchModel { Type = CompanySummaryTypeEnum.Debit }, C))!;
        // Debit keeps only the negative balance; Credit above puts the positive one first.
        Assert.Equal((1, "Ahead"), (debit.Total, Json(debit.Data)[0].GetProperty("Name").GetString()));
        // Naming a single company returns its own statistics, with Balance = In − Out = 100 − 400.
        Assert.Equal(-300f, Json(await helper.AllCompaniesStatistics(new CompanySummarySearchModel { CompanyId = 2 }, C)).GetProperty("Balance").GetSingle());
    }

    private const int L = ClinicFixture.LockerId;

    /// <summary>An unpaid treatment of patient 1, recorded daysAgo.</summary>
    private static OperationRecord Due(int id, float total, int daysAgo) => new()
    {
        OperationRecordId = id, ClinicId = C, CreatedId = U, Code = id, PatientId = 1, OperationId = 1, DoctorId = 1, ClinicBranchId = ClinicFixture.BranchId,
        CreatedDate = DateTime.UtcNow.AddDays(-daysAgo), FinalTotal = total, Cost = total, Count = 1,
    };

    /// <summary>
    /// Seeds the operation, patient 1 and doctor 1 that each Due record points to, then the records
    /// themselves.
    /// </summary>
    private void SeedDues(params OperationRecord[] records)
    {
        f.Seed(new Operation { OperationId = 1, ClinicId = C, Code = 1, Name = "Filling" }, Pat(1, "Sara"), new Doctor { DoctorId = 1, ClinicId = C });
        f.Seed(records);
    }

    /// <summary>
    /// A cash payment into the fixture locker; leaving CashLockerId unset is what the refusal
    /// checks use.
    /// </summary>
    private static PatientMoneyTransactionViewModel Cash(float amount) =>
        new() { PatientId = 1, ClinicBranchId = ClinicFixture.BranchId, PayCash = amount, CashLockerId = L };

    /// <summary>
    /// The cash book as (In, Out, type) tuples in id order, so a test can compare the exact rows
    /// posted.
    /// </summary>
    private (float In, float Out, ClinicMoneyTransactionTypeEnum Type)[] CashBook() =>
        f.Db.ClinicMoneyTransactions.OrderBy(t => t.ClinicMoneyTransactionId).Select(t => ValueTuple.Create(t.In, t.Out, t.TransactionTypeId)).ToArray();

    [Fact]
    public async Task PaymentFillsTheOldestTreatmentsThenTheBillsAwardsPointsAndDeletingTakesItBack()
    {
        // Record 2 (100, 5 days old) is older than record 1 (250, 1 day old); the bill still needs
        // 300 − 50 = 250.
        SeedDues(Due(1, 250, 1), Due(2, 100, 5));
        f.Seed(new SalesBill { SalesBillId = 1, ClinicId = C, Code = 1, PatientId = 1, ClinicBranchId = ClinicFixture.BranchId, ClinicStockId = ClinicFixture.StockId, Total = 300, Discount = 50 });
        // Loyalty on, with one point per unit paid.
        Config(ClinicConfigTypeEnum.Loyalty, """{"EnableLoyalty":true,"DefaultPointsPerEGP":1}""");
        var payments = f.Get<IPatientMoneyTransactionService>();

        // Without a cash locker the payment is refused.
        Assert.False(await payments.PayMoney(new PatientMoneyTransactionViewModel { PatientId = 1, ClinicBranchId = ClinicFixture.BranchId, PayCash = 100 }, C, U));
        Assert.True(await payments.PayMoney(Cash(400), C, U));
        // 400 fills the oldest treatment first: 100 to record 2, then 250 to record 1. The
        // remaining 50 goes to the bill.
        Assert.Equal([(2, 100f), (1, 250f)], f.Db.OperationRecordReceipts.OrderBy(r => r.OperationRecordReceiptId).Select(r => ValueTuple.Create(r.OperationRecordId, r.Paid)));
        Assert.All(f.Db.OperationRecords, r => Assert.True(r.IsPaid));
        // 50 of the 250 the bill needs leaves it unpaid.
        Assert.Equal((50f, false), (f.Db.SalesBillReceipts.Single().Paid, f.Db.SalesBills.Single().IsPaid));
        Assert.Equal([(400f, 0f, ClinicMoneyTransactionTypeEnum.Patient)], CashBook());
        // Points are awarded on the full 400 paid.
        Assert.Equal(400, f.Db.PatientLoyaltyPointTransactions.Sum(t => t.PointsIn));

        // More than is owed: the bill takes what it still needs, the rest stays on the payment without a receipt.
        Assert.True(await payments.PayMoney(Cash(300), C, U));
        // The bill takes only the 200 it still needs, which marks it paid; the other 100 of this
        // payment has no receipt.
        Assert.Equal([50f, 200f], f.Db.SalesBillReceipts.Select(r => r.Paid));
        Assert.True(f.Db.SalesBills.Single().IsPaid);

        // Without a patient filter and without ViewMainAccount, Search returns nothing; filtering
        // by patient or granting the permission shows both payments.
        Assert.Equal(0, (await payments.Search(new PatientMoneyTransactionSearchModel(), C, U)).Total);
        Assert.Equal(2, (await payments.Search(new PatientMoneyTransactionSearchModel { PatientId = 1 }, C, U)).Total);
        f.Grant(PartTypeEnum.PatientMoneyTransaction, PermissionTypeEnum.ViewMainAccount);
        Assert.Equal(2, (await payments.Search(new PatientMoneyTransactionSearchModel(), C, U)).Total);

        var first = f.Db.PatientMoneyTransactions.OrderBy(t => t.PatientMoneyTransactionId).First().PatientMoneyTransactionId;
        // Deleting the first payment removes its treatment receipts and its 50 bill receipt and
        // marks both records unpaid. The second payment's 200 stays on the bill, which turns
        // unpaid again.
        Assert.True(await payments.Delete(first, C, U));
        Assert.Empty(f.Db.OperationRecordReceipts);
        Assert.All(f.Db.OperationRecords, r => Assert.False(r.IsPaid));
        Assert.Equal((200f, false), (f.Db.SalesBillReceipts.Single().Paid, f.Db.SalesBills.Single().IsPaid));
        Assert.Equal([(300f, 0f, ClinicMoneyTransactionTypeEnum.Patient)], CashBook());
    }

    [Fact]
    public async Task TargetedPaymentMustClearItExactlyEditsKeepTheCashBookLinkedAndRefundsPayOut()
    {
        SeedDues(Due(1, 250, 1), Due(2, 100, 5));
        f.Seed(new DoctorOperationRatio { ClinicId = C, DoctorRatio = 40, CenterRatio = 40 });
        // Detaches the seeded entities so the service loads its own copies, as it would in a fresh
        // request.
        f.Db.ChangeTracker.Clear();
        var payments = f.Get<IPatientMoneyTransactionService>();

        var aimed = Cash(200);
        aimed.OperationRecordId = 1;
        // A payment aimed at one treatment must equal what it owes: 200 against 250 is refused,
        // and nothing reaches the cash book.
        Assert.False(await payments.PayMoney(aimed, C, U));
        Assert.Empty(CashBook());
        f.Db.ChangeTracker.Clear(); // as a new request would start
        aimed.PayCash = 250;
        Assert.True(await payments.PayMoney(aimed, C, U));
        Assert.Equal((1, 250f), f.Db.OperationRecordReceipts.Select(r => ValueTuple.Create(r.OperationRecordId, r.Paid)).Single());
        // The doctor's share follows the general ratio: 40% of 250 = 100.
        Assert.Equal(100f, f.Db.DoctorMoneyTransactions.Single().In);

        // Same total, other split: the receipts stay and the card part gets its own cash book row.
        var paid = f.Db.PatientMoneyTransactions.Single();
        var split = new PatientMoneyTransactionViewModel
        {
            PatientMoneyTransactionId = paid.PatientMoneyTransactionId, PatientId = 1, ClinicBranchId = ClinicFixture.BranchId, PayCash = 50, PayVisa = 200,
            CashLockerId = L, VisaLockerId = L, CashClinicMoneyTransactionId = paid.CashClinicMoneyTransactionId,
        };
        // The total is still 250, so the receipts stay, and the 200 visa part gets its own cash
        // book row next to the 50 cash.
        Assert.True(await payments.EditPayMoney(split, C, U));
        Assert.Equal([(50f, 0f, ClinicMoneyTransactionTypeEnum.Patient), (200f, 0f, ClinicMoneyTransactionTypeEnum.Patient)], CashBook());
        Assert.Single(f.Db.OperationRecordReceipts);
        // All on visa and no cash row id: the cash row goes, leaving one 250 row.
        Assert.True(await payments.EditPayMoney(new PatientMoneyTransactionViewModel
            { PatientMoneyTransactionId = paid.PatientMoneyTransactionId, PatientId = 1, ClinicBranchId = ClinicFixture.BranchId, PayVisa = 250, VisaLockerId = L }, C, U));
        Assert.Equal([(250f, 0f, ClinicMoneyTransactionTypeEnum.Patient)], CashBook());

        // Another total: the payment is made again and spread over what is open, oldest first.
        split.PayVisa = 250;
        // The total becomes 50 + 250 = 300. The payment is spread again oldest first: 100 to
        // record 2 and 200 to record 1.
        Assert.True(await payments.EditPayMoney(split, C, U));
        Assert.Equal([(2, 100f), (1, 200f)], f.Db.OperationRecordReceipts.OrderBy(r => r.OperationRecordReceiptId).Select(r => ValueTuple.Create(r.OperationRecordId, r.Paid)));
        Assert.True(await payments.Delete(f.Db.PatientMoneyTransactions.Single().PatientMoneyTransactionId, C, U));
        Assert.Empty(CashBook());

        // A refund with no amount is refused; 80 is paid out as a single Out row.
        Assert.False(await payments.Refund(new PatientMoneyTransactionViewModel { PatientId = 1, ClinicBranchId = ClinicFixture.BranchId, RefundLockerId = L }, C, U));
        Assert.True(await payments.Refund(new PatientMoneyTransactionViewModel { PatientId = 1, ClinicBranchId = ClinicFixture.BranchId, Refund = 80, RefundLockerId = L }, C, U));
        Assert.Equal([(0f, 80f, ClinicMoneyTransactionTypeEnum.Patient)], CashBook());
        Assert.Equal(80f, f.Db.PatientMoneyTransactions.Single().Refund);
    }

    [Fact]
    public async Task PaymentThatRunsOutOnATreatmentLeavesNothingForTheBills()
    {
        // Here record 1 (100, 5 days old) is the older one; record 2 owes 300.
        SeedDues(Due(1, 100, 5), Due(2, 300, 1));
        f.Seed(new SalesBill { SalesBillId = 1, ClinicId = C, Code = 1, PatientId = 1, ClinicBranchId = ClinicFixture.BranchId, ClinicStockId = ClinicFixture.StockId, Total = 120 });

        Assert.True(await f.Get<IPatientMoneyTransactionService>().PayMoney(Cash(250), C, U));
        // 250 pays 100 to record 1 and the last 150 to record 2, so nothing is left for the 120
        // bill.
        Assert.Equal([(1, 100f), (2, 150f)], f.Db.OperationRecordReceipts.OrderBy(r => r.OperationRecordReceiptId).Select(r => ValueTuple.Create(r.OperationRecordId, r.Paid)));
        Assert.Empty(f.Db.SalesBillReceipts);
        Assert.False(f.Db.SalesBills.Single().IsPaid);
    }

    /// <summary>
    /// Sells patient 1 a money package paid in cash into the fixture locker and returns its id.
    /// </summary>
    private async Task<int> SellPackage(float cash)
    {
        var package = await f.Get<IPatientMoneyPackageService>().Insert(new PatientMoneyPackageViewModel
            { PatientId = 1, ClinicBranchId = ClinicFixture.BranchId, PayCash = cash, CashLockerId = L }, C, U);
        return package!.PatientMoneyPackageId!.Value;
    }

    [Fact]
    public async Task PackagePaysTreatmentsUpToItsBalanceAndDeletingItTakesThePaymentsBack()
    {
        SeedDues(Due(1, 500, 1));
        var packages = f.Get<IPatientMoneyPackageService>();

        // Without a cash locker the package is not sold.
        Assert.Null(await packages.Insert(new PatientMoneyPackageViewModel { PatientId = 1, ClinicBranchId = ClinicFixture.BranchId, PayCash = 300 }, C, U));
        var id = await SellPackage(300);
        Assert.Equal([(300f, 0f, ClinicMoneyTransactionTypeEnum.BuyPackage)], CashBook());

        var pay = new PayWithPackageViewModel { PatientMoneyPackageId = id, OperationRecordId = 1 };
        // The 300 package covers only 300 of the 500 treatment, so the record stays unpaid and the
        // package is marked consumed. A second attempt fails.
        Assert.True(await packages.PayWithPackage(pay, C, U));
        Assert.Equal(300f, f.Db.OperationRecordReceipts.Single().Paid);
        Assert.Equal((false, true), (f.Db.OperationRecords.Single().IsPaid, f.Db.PatientMoneyPackages.Single().IsConsumed));
        Assert.False(await packages.PayWithPackage(pay, C, U));

        var more = new PatientMoneyPackageViewModel { PatientMoneyPackageId = id, PatientId = 1, ClinicBranchId = ClinicFixture.BranchId, PayCash = 600, CashLockerId = L };
        more.CashClinicMoneyTransactionId = f.Db.PatientMoneyPackages.Single().CashClinicMoneyTransactionId;
        // Raising the package to 600 updates its cash row to 600.
        Assert.True(await packages.EditPatientMoneyPackage(more, C, U));
        Assert.Equal([(600f, 0f, ClinicMoneyTransactionTypeEnum.BuyPackage)], CashBook());
        // The package now has 600 − 300 = 300 left; the record needs 200 more, which pays it,
        // leaving 100.
        Assert.True(await packages.PayWithPackage(pay, C, U));
        Assert.True(f.Db.OperationRecords.Single().IsPaid);
        var found = Json((await packages.Search(new PatientMoneyPackageSearchModel { PatientId = 1 }, C, U)).Data)[0];
        Assert.Equal(100f, found.GetProperty("Remaining").GetSingle());

        // Deleting the package removes its receipts and cash row and reopens the treatment.
        Assert.True(await packages.Delete(id, C, U));
        Assert.Empty(f.Db.OperationRecordReceipts);
        Assert.False(f.Db.OperationRecords.Single().IsPaid);
        Assert.Empty(CashBook());

        // A used package edited to less is stored again as a new package of the new amount.
        pay.PatientMoneyPackageId = await SellPackage(300);
        Assert.True(await packages.PayWithPackage(pay, C, U));
        Assert.True(await packages.EditPatientMoneyPackage(new PatientMoneyPackageViewModel
            { PatientMoneyPackageId = pay.PatientMoneyPackageId, PatientId = 1, ClinicBranchId = ClinicFixture.BranchId, PayCash = 200, CashLockerId = L }, C, U));
        Assert.Equal(200f, f.Db.PatientMoneyPackages.Single().PayCash);
        Assert.Equal([(200f, 0f, ClinicMoneyTransactionTypeEnum.BuyPackage)], CashBook());
    }

    [Fact]
    public async Task PackagePaysABundleUpToItsBalanceUnlessRefundedAndUndoingFreesThePackage()
    {
        f.Seed(Pat(1, "Sara"), new Bundle { BundleId = 1, ClinicId = C, Code = 1, Name = "Ten sessions" });
        f.Seed(new PatientBundle { PatientBundleId = 1, ClinicId = C, Code = 1, BundleId = 1, TotalPrice = 500, PatientId = 1, ClinicBranchId = 1 },
            new PatientBundle { PatientBundleId = 2, ClinicId = C, Code = 2, BundleId = 1, TotalPrice = 500, PatientId = 1, ClinicBranchId = 1 },
            new PatientBundlePayment { PatientBundleId = 1, ClinicId = C, PayCash = 100, ClinicBranchId = 1, CreatedId = U }, new ReturnedPatientBundle { PatientBundleId = 2, ClinicId = C },
            new PatientBundle { PatientBundleId = 3, ClinicId = 2, Code = 1, BundleId = 1, TotalPrice = 500, PatientId = 1, ClinicBranchId = 1 });
        // Bundle 1 (500) has 100 paid in cash, bundle 2 has been returned, and bundle 3 belongs to
        // clinic 2.
        var id = await SellPackage(300);
        var packages = f.Get<IPatientMoneyPackageService>();

        Assert.False(await packages.PayBundleWithPackage(new PayWithPackageViewModel { PatientMoneyPackageId = id, PatientBundleId = 3 }, C, U)); // another clinic's

        // A returned bundle cannot be paid.
        Assert.False(await packages.PayBundleWithPackage(new PayWithPackageViewModel { PatientMoneyPackageId = id, PatientBundleId = 2 }, C, U));
        // Bundle 1 still owes 400; the 300 package is used up and marked consumed, so paying again
        // fails.
        Assert.True(await packages.PayBundleWithPackage(new PayWithPackageViewModel { PatientMoneyPackageId = id, PatientBundleId = 1 }, C, U));
        Assert.Equal(300f, f.Db.PatientBundlePatientPackages.Single().Paid);
        Assert.True(f.Db.PatientMoneyPackages.Single().IsConsumed);
        Assert.False(await packages.PayBundleWithPackage(new PayWithPackageViewModel { PatientMoneyPackageId = id, PatientBundleId = 1 }, C, U));

        var second = await SellPackage(100);
        // A second package pays 100 of the 100 still owed on bundle 1.
        Assert.True(await packages.PayBundleWithPackage(new PayWithPackageViewModel { PatientMoneyPackageId = second, PatientBundleId = 1 }, C, U));

        // Removing the first package's link leaves only the second one and frees the first
        // package.
        Assert.True(await packages.DeleteBundlePaymentWithPackage(1, C, U));
        Assert.Equal(second, f.Db.PatientBundlePatientPackages.Single().PatientMoneyPackageId);
        Assert.False(f.Db.PatientMoneyPackages.Single(p => p.PatientMoneyPackageId == id).IsConsumed);
    }

    [Fact]
    public async Task PackageAlreadySpentOnABillPaysABundleOnlyWhatIsLeft()
    {
        f.Seed(Pat(1, "Sara"), new Bundle { BundleId = 1, ClinicId = C, Code = 1, Name = "Ten sessions" });
        var id = await SellPackage(200);
        f.Seed(new PatientBundle { PatientBundleId = 1, ClinicId = C, Code = 1, BundleId = 1, TotalPrice = 200, PatientId = 1, ClinicBranchId = 1 },
            new SalesBill { ClinicId = C, Code = 1, PatientId = 1, ClinicBranchId = ClinicFixture.BranchId, ClinicStockId = ClinicFixture.StockId, Total = 150, IsPaid = true,
                SalesBillReceipt = [new SalesBillReceipt { ClinicId = C, Paid = 150, PatientMoneyPackageId = id }] });
        var packages = f.Get<IPatientMoneyPackageService>();

        // The package is 200 with 150 already spent on the bill, so the 200 bundle receives only
        // the 50 left.
        Assert.True(await packages.PayBundleWithPackage(new PayWithPackageViewModel { PatientMoneyPackageId = id, PatientBundleId = 1 }, C, U));
        Assert.Equal(50f, f.Db.PatientBundlePatientPackages.Single().Paid);

        // Edited to less, the spent package is stored again: the bill it paid is open and the bundle payment gone.
        Assert.True(await packages.EditPatientMoneyPackage(new PatientMoneyPackageViewModel
            { PatientMoneyPackageId = id, PatientId = 1, ClinicBranchId = ClinicFixture.BranchId, PayCash = 100, CashLockerId = L }, C, U));
        Assert.Equal((100f, false), (f.Db.PatientMoneyPackages.Single().PayCash, f.Db.SalesBills.Single().IsPaid));
        Assert.Empty(f.Db.SalesBillReceipts);
        Assert.Empty(f.Db.PatientBundlePatientPackages);
    }

    [Fact]
    public async Task PackageRefundPaysOutWhatIsLeftOnlyAndEditsAndDeletesItsCashBookRow()
    {
        SeedDues(Due(1, 100, 1));
        var id = await SellPackage(300);
        Assert.True(await f.Get<IPatientMoneyPackageService>().PayWithPackage(new PayWithPackageViewModel { PatientMoneyPackageId = id, OperationRecordId = 1 }, C, U));
        var refunds = f.Get<IReturnedPatientMoneyPackageService>();
        ReturnedPatientMoneyPackageViewModel Refund(float money) =>
            new() { PatientMoneyPackageId = id, ClinicBranchId = ClinicFixture.BranchId, ClinicLockerId = L, Money = money };

        // The package is 300 and 100 of it paid the treatment, so 200 can be refunded: 201 is
        // refused. After 150 is refunded, 51 exceeds the 50 left.
        Assert.Null(await refunds.Insert(Refund(201), C, U));
        var refund = (await refunds.Insert(Refund(150), C, U))!;
        Assert.Null(await refunds.Insert(Refund(51), C, U));
        // Row 0 is the package sale; row 1 is the refund, posted as Out with its own type.
        Assert.Equal((0f, 150f, ClinicMoneyTransactionTypeEnum.A9_ReturnedPatientMoneyPackage), CashBook()[1]);

        // A request that does not name the cash book row still edits this refund's own row.
        var edit = Refund(120);
        edit.ReturnedPatientMoneyPackageId = refund.ReturnedPatientMoneyPackageId;
        Assert.Equal(120f, (await refunds.Edit(edit, C, U))!.Money);
        // Deleting the refund removes its cash row and leaves only the sale.
        Assert.True(await refunds.Delete(refund.ReturnedPatientMoneyPackageId!.Value, C, U));
        Assert.Equal([(300f, 0f, ClinicMoneyTransactionTypeEnum.BuyPackage)], CashBook());

        // A package flagged IsRedemption cannot be refunded.
        f.Db.PatientMoneyPackages.Single().IsRedemption = true;
        Assert.Null(await refunds.Insert(Refund(10), C, U));
    }

    /// <summary>Patient 1 bought bundle 1 (price 1000): item 1 is ten sessions of an operation that costs 120 alone, at 100 each.</summary>
    private void SeedBundle(double usedSessions = 0)
    {
        f.Seed(new Operation { OperationId = 1, ClinicId = C, Code = 1, Name = "Laser", Cost = 120 }, Pat(1, "Sara"), Pat(2, "Omar"),
            new Bundle { BundleId = 1, ClinicId = C, Code = 1, Name = "Ten sessions",
                BundleItem = [new BundleItem { BundleItemId = 1, ClinicId = C, Code = 1, OperationId = 1, Count = 10, Price = 100 }] },
            new PatientBundle { PatientBundleId = 1, ClinicId = C, Code = 1, BundleId = 1, PatientId = 1, ClinicBranchId = ClinicFixture.BranchId,
                TotalPrice = 1000, PurchaseDate = DateTime.UtcNow });
        // Used sessions are recorded as consumption against a treatment of patient 1, which the
        // transfer and return tests count.
        if (usedSessions > 0)
            f.Seed(Record(1, 1, DateTime.UtcNow, 0, 0), new PatientBundleConsuming { ClinicId = C, PatientBundleId = 1, BundleItemId = 1, Consuming = usedSessions, OperationRecordId = 1 });
    }

    /// <summary>
    /// A bundle payment into the fixture locker for both cash and visa.
    /// </summary>
    private static PatientBundlePaymentViewModel BundlePay(float cash, float visa = 0) => new()
        { PatientBundleId = 1, ClinicBranchId = ClinicFixture.BranchId, PayCash = cash, PayVisa = visa, CashLockerId = L, VisaLockerId = L };

    [Fact]
    public async Task BundlePaymentPostsToTheCashBookUpToThePriceLocksTheBundleAndDeletingTakesItBack()
    {
        SeedBundle();
        var payments = f.Get<IPatientBundlePaymentService>();

        var paid = (await payments.Insert(BundlePay(300, 200), C, U))!;
        // Visa 200 is posted before cash 300 in id order. The payment also locks the bundle.
        Assert.Equal([(200f, 0f, ClinicMoneyTransactionTypeEnum.Bundle), (300f, 0f, ClinicMoneyTransactionTypeEnum.Bundle)], CashBook());
        Assert.True(f.Db.PatientBundles.Single().IsLock);
        Assert.Single(Json(await payments.GetByPatientBundelId(1, C, U)).EnumerateArray());
        // The price is 1000 and 500 is paid: 1001 exceeds the price and 501 exceeds what is left.
        // Cash without a cash locker is refused too.
        Assert.Null(await payments.Insert(BundlePay(1001), C, U));
        Assert.Null(await payments.Insert(BundlePay(501), C, U));
        Assert.Null(await payments.Insert(new PatientBundlePaymentViewModel { PatientBundleId = 1, ClinicBranchId = ClinicFixture.BranchId, PayCash = 50, VisaLockerId = L }, C, U));

        paid.PayCash = 900;
        // 900 cash plus the 200 visa would be 1100, over the price.
        Assert.Null(await payments.Edit(paid, C, U));
        paid.PayCash = 100;
        Assert.NotNull(await payments.Edit(paid, C, U));
        // The edit updates the cash row to 100 and keeps the visa row.
        Assert.Equal([(200f, 0f, ClinicMoneyTransactionTypeEnum.Bundle), (100f, 0f, ClinicMoneyTransactionTypeEnum.Bundle)], CashBook());
        Assert.True(await payments.Delete(paid.PatientBundlePaymentId!.Value, C, U));
        Assert.Empty(CashBook());
    }

    [Fact]
    public async Task SessionsMovedToAnotherPatientLeaveTheFirstOnesBalanceAndNoMoreThanRemainsCanMove()
    {
        SeedBundle(usedSessions: 3);
        var transfers = f.Get<IPatientBundleItemTransferService>();
        PatientBundleItemTransferViewModel Move(double sessions) => new()
            { PatientBundleId = 1, BundleItemId = 1, PatientId = 2, TransferValue = sessions, ClinicBranchId = ClinicFixture.BranchId };

        // 3 of 10 sessions are used, so 7 remain; moving 5 leaves 2, and 3 more is refused.
        var moved = (await transfers.Insert(Move(5), C, U))!;
        Assert.Null(await transfers.Insert(Move(3), C, U));
        moved.TransferValue = 7;
        // Editing the move to 7 uses all remaining sessions, so even 1 more is refused.
        Assert.NotNull(await transfers.Edit(moved, C, U));
        Assert.Null(await transfers.Insert(Move(1), C, U));

        Assert.Equal("Omar", Json(await transfers.GetByPatientBundelItemId(1, 1, C, U))[0].GetProperty("FullName").GetString());
        var found = await transfers.Search(new PatientBundleItemTransferSearchModel { PatientId = 2, FromDate = DateTime.UtcNow, ToDate = DateTime.UtcNow }, C, U);
        // TotalRemaining is 700, the 7 moved sessions at the bundle item price of 100.
        Assert.Equal(700d, Json(found.SearchTotal).GetProperty("TotalRemaining").GetDouble());
        Assert.Equal(7f, (await f.Get<IReturnedPatientBundleService>().GetSettlementPreview(1, C))!.TotalTransfer);
        Assert.True(f.Db.PatientBundles.Single().IsLock);

        // With the ChangeDate permission, an edit may move the transfer date.
        f.Grant(PartTypeEnum.PatientBundleItemTransfer, PermissionTypeEnum.ChangeDate);
        moved.TransferDate = new DateTime(2026, 1, 1);
        Assert.NotNull(await transfers.Edit(moved, C, U));
        Assert.Equal(new DateTime(2026, 1, 1), f.Db.PatientBundleItemTransfers.Single().TransferDate);
    }

    [Fact]
    public async Task ReturnPaysOutWhatThePreviewOffersAndNoMoreCancelsTheBundleAndDeletingTakesItBack()
    {
        SeedBundle(usedSessions: 2);
        var payment = (await f.Get<IPatientBundlePaymentService>().Insert(BundlePay(600), C, U))!;
        var returns = f.Get<IReturnedPatientBundleService>();
        ReturnedPatientBundleViewModel Return(float cash) => new()
            { PatientBundleId = 1, ClinicBranchId = ClinicFixture.BranchId, PayCash = cash, CashLockerId = L };

        var preview = (await returns.GetSettlementPreview(1, C))!;
        // Two used sessions are charged at the operation's own cost of 120, not the bundle price,
        // giving 240. Hence 600 − 240 = 360 is the most that can be refunded.
        Assert.Equal((600f, 240f, 360f), (preview.TotalPaid, preview.NormalConsumedCost, preview.MaxCashRefund));
        Assert.Null(await returns.Insert(Return(preview.MaxCashRefund + 1), C, U));
        // Row 1 is the refund; row 0 is the 600 payment.
        var returned = (await returns.Insert(Return(preview.MaxCashRefund), C, U))!;
        Assert.Equal((0f, 360f, ClinicMoneyTransactionTypeEnum.PatientBundle), CashBook()[1]);
        Assert.Equal(PatientBundleStatusEnum.Consumed, f.Db.PatientBundles.Single().PatientBundleStatus);
        // Once returned, the bundle is Consumed and accepts neither new payments nor payment
        // edits.
        Assert.Null(await f.Get<IPatientBundlePaymentService>().Insert(BundlePay(100), C, U));
        payment.PayCash = 500;
        Assert.Null(await f.Get<IPatientBundlePaymentService>().Edit(payment, C, U));

        returned.PayCash = 300;
        Assert.NotNull(await returns.Edit(returned, C, U));
        Assert.Equal((0f, 300f, ClinicMoneyTransactionTypeEnum.PatientBundle), CashBook()[1]);
        // A request without the drawer ids still updates the refund's own; the cash side can drop to 0.
        returned.CashClinicMoneyTransactionId = null;
        (returned.PayCash, returned.PayVisa, returned.VisaLockerId) = (0, 200, L);
        Assert.NotNull(await returns.Edit(returned, C, U));
        // The cash row drops to 0/0 and a visa row pays out 200.
        Assert.Equal([(0f, 0f, ClinicMoneyTransactionTypeEnum.PatientBundle), (0f, 200f, ClinicMoneyTransactionTypeEnum.PatientBundle)], CashBook()[1..]);
        // Deleting the return removes both refund rows, leaving only the original payment.
        Assert.True(await returns.Delete(returned.ReturnedPatientBundleId!.Value, C, U));
        Assert.Equal([(600f, 0f, ClinicMoneyTransactionTypeEnum.Bundle)], CashBook());
    }
}
