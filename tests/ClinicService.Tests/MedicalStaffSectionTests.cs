/*
 * Tests the doctor and nurse services against a fresh ClinicFixture database. Each test seeds
 * rows, resolves a service through f.Get and checks both what the service returns and the rows it
 * leaves behind. The areas covered are doctors and their logins, doctor money and its cash book
 * postings, commission shares, operation times, working hours and nurses. Results typed as object
 * are read through the Json helper. DoctorSettings and SeedOperations provide the shared starting
 * state that several tests rely on.
 */
using System.Text.Json;
using ClinicModel.MedicalStaffSection;
using ClinicService.MedicalStaffSection;
using ClosedXML.Excel;
using HealthyPlusCore.Enums;
using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Helpers;
using HealthyPlusCore.Models.ClinicSection.ClinicConfig;
using HealthyPlusCore.Models.MedicalStaffSection;
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.MedicalStaffSection;
using HealthyPlusModel.OperationRecordSection;
using HealthyPlusModel.OperationSection;
using HealthyPlusModel.PatientSection;

namespace ClinicService.Tests;

/// <summary>Doctors, their logins, money, commission shares, operation times, working hours; nurses.</summary>
public class MedicalStaffSectionTests : IDisposable
{
    /// <summary>
    /// Fixture ids used by every call below: the clinic, branch, locker and acting user passed into
    /// each service method.
    /// </summary>
    private const int C = ClinicFixture.ClinicId, B = ClinicFixture.BranchId, L = ClinicFixture.LockerId;
    private const string U = ClinicFixture.UserId;
    /// <summary>
    /// xUnit builds the class once per test, so each test gets its own fixture and database, and
    /// Dispose releases it.
    /// </summary>
    private readonly ClinicFixture f = new();

    public void Dispose() => f.Dispose();

    /// <summary>
    /// Serializes a result with System.Text.Json so a test can read properties by name from results
    /// typed as object.
    /// </summary>
    private static JsonElement Json(object? result) => JsonSerializer.SerializeToElement(result);

    /// <summary>
    /// Seeds the clinic's doctor config row as serialized DoctorConfig JSON; the login and export
    /// tests depend on EnableLogin being set here.
    /// </summary>
    private void DoctorSettings(bool enableLogin, bool showPatientNumber) =>
        f.Seed(new ClinicConfig { ClinicId = C, ConfigId = ClinicConfigTypeEnum.Doctor,
            ConfigJson = JsonSerializer.Serialize(new DoctorConfig { EnableLogin = enableLogin, ShowPatientNumber = showPatientNumber }) });

    /// <summary>
    /// Shared seed: one category holding operations 1 and 2, plus doctor 1; the ratio and time
    /// tests refer to these ids.
    /// </summary>
    private void SeedOperations() => f.Seed(
        new OperationCategory { OperationCategoryId = 1, ClinicId = C, Name = "Laser" },
        new Operation { OperationId = 1, ClinicId = C, Name = "Face", OperationCategoryId = 1 },
        new Operation { OperationId = 2, ClinicId = C, Name = "Legs", OperationCategoryId = 1 },
        new Doctor { DoctorId = 1, ClinicId = C, Name = "Dr Ali" });

    [Fact]
    public async Task DoctorsAreAddedEditedDeletedAndARestrictedUserFindsOnlyTheirDoctor()
    {
        var doctors = f.Get<IDoctorService>();
        // Inserts one speciality, one ratio and one working time, so the edits below can show
        // which child lists get replaced and which are kept.
        var ali = await doctors.Insert(new DoctorViewModel { Name = "Dr Ali", DoctorMedicalSpecialityList = [3],
            DoctorOperationRatio = [new() { DoctorRatio = 40 }], DoctorWorkingTime = [new() { DayOfWeek = 1 }] }, C, U);
        Assert.True(await doctors.InsertList([new() { Name = "Dr Badr" }, new() { Name = "Dr Carl" }], C, U));
        // Codes are handed out in turn across the single insert and the list insert: 1, 2, 3.
        Assert.Equal([1, 2, 3], f.Db.Doctors.OrderBy(d => d.Code).Select(d => d.Code));
        Assert.Equal([3], ali.DoctorMedicalSpecialityList);
        Assert.Single(ali.DoctorOperationRatio!);
        // A null speciality list on edit leaves the stored list as it was, while the empty list
        // set further down clears it.
        ali.DoctorMedicalSpecialityList = null!;
        Assert.Equal([3], (await doctors.Edit(ali, C, U)).DoctorMedicalSpecialityList);

        ali.Name = "Dr Ali M";
        // Ratios are removed by id through the _Delete list, and a null ratio list adds nothing.
        // So the ratio count drops from 1 to 0, while the untouched working time stays at 1.
        ali.DoctorOperationRatio_Delete = [ali.DoctorOperationRatio[0].DoctorOperationRatioId!.Value];
        ali.DoctorOperationRatio = null;
        ali.DoctorMedicalSpecialityList = [];
        var edited = await doctors.Edit(ali, C, U);
        Assert.Equal(("Dr Ali M", 0, 0, 1), (edited.Name, edited.DoctorOperationRatio!.Count, edited.DoctorMedicalSpecialityList.Count, edited.DoctorWorkingTime!.Count));

        Assert.Equal(3, Json(await doctors.Search(new DoctorSearchModel { Take = 10 }, C, U)).GetProperty("Total").GetInt32());
        // Binding the fixture's only clinic user to this doctor narrows Search from 3 results to
        // 1, and SearchByTerm to this doctor alone.
        f.Db.ClinicUsers.Single().RestrictedDoctorId = ali.DoctorId;
        f.Db.SaveChanges();
        var found = Json(await doctors.Search(new DoctorSearchModel { Take = 10 }, C, U));
        Assert.Equal(("Dr Ali M", 1), (found.GetProperty("Data")[0].GetProperty("Name").GetString(), found.GetProperty("Total").GetInt32()));
        Assert.Equal(1, Json(await doctors.SearchByTerm("Dr", null!, C, U)).GetArrayLength());

        // Deleting the doctor also removes its working times; the two list-inserted doctors
        // remain.
        Assert.True(await doctors.Delete(ali.DoctorId!.Value, C, U));
        Assert.Empty(f.Db.DoctorWorkingTimes);
        Assert.Equal(2, f.Db.Doctors.Count());
    }

    [Fact]
    public async Task LoginsNeedTheSettingAreHashedChangedAndRemovedAndNamesAreUnique()
    {
        var doctors = f.Get<IDoctorService>();
        f.Seed(new Doctor { DoctorId = 1, ClinicId = C, Name = "A", Email = "a@x.org" }, new Doctor { DoctorId = 2, ClinicId = C, Name = "B" });
        var login = new SetDoctorLoginCreditional { DoctorId = 1, Username = "DrAli", Password = "secret-1" };
        // Until the doctor config row exists, SetLoginCreditional returns false.
        Assert.False(await doctors.SetLoginCreditional(login, C, U));

        DoctorSettings(enableLogin: true, showPatientNumber: true);
        Assert.True(await doctors.SetLoginCreditional(login, C, U));
        var user = f.Db.DoctorUsers.Single();
        // The user name is stored lowercased with an uppercase normalized form; the email comes
        // from the doctor row and is normalized the same way.
        Assert.Equal(("drali", "DRALI", "A@X.ORG"), (user.UserName, user.NormalizedUserName, user.NormalizedEmail));
        Assert.True(await doctors.ChangePassword(new ChangeDoctorLoginCreditional { DoctorId = 1, NewPassword = "secret-2" }, C, U));
        // The tracked user entity is checked directly: its stored hash must verify against the new
        // password.
        Assert.True(IdentityHelper.VerifyPassword(user.PasswordHash, "secret-2"));
        Assert.True(await doctors.ToggelDoctorToShowPatientNumber(1, C, U));
        Assert.True(user.EnableDoctorToShowPatientNumber);
        // Removing the login is a soft delete: the row stays with IsDeleted set, and toggling the
        // patient-number flag afterwards returns false.
        Assert.True(await doctors.DeleteDoctorUser(1, C, U));
        Assert.True(user.IsDeleted);
        Assert.False(await doctors.ToggelDoctorToShowPatientNumber(1, C, U));

        // A second doctor cannot take the same name in lowercase, even though the first login is
        // soft-deleted by now.
        Assert.False(await doctors.SetLoginCreditional(new SetDoctorLoginCreditional { DoctorId = 2, Username = "drali", Password = "x" }, C, U));
    }

    [Fact]
    public async Task ExportGivesEveryDoctorANewPasswordAndCreatesMissingLogins()
    {
        DoctorSettings(enableLogin: true, showPatientNumber: false);
        // Doctor 1 has a padded mobile and only a deleted login; doctor 2 has neither a mobile nor
        // a login.
        f.Seed(new Doctor { DoctorId = 1, ClinicId = C, Name = "Dr A", Mobile = " 0100 " }, new Doctor { DoctorId = 2, ClinicId = C, Name = "Dr B" },
            new DoctorUser { ClinicId = C, DoctorId = 1, UserName = "old", IsDeleted = true });

        // Returns the path of a workbook the service writes; "ar" is passed as the language
        // argument.
        var path = await f.Get<IDoctorService>().ExportDoctorsLoginCredentials(new DoctorSearchModel(), C, U, "ar");

        using var book = new XLWorkbook(path);
        var sheet = book.Worksheet(1);
        // Data starts at row 3 with doctor 2 first. Having no mobile, doctor 2 gets the generated
        // name doctor2, while doctor 1's user name is its trimmed mobile.
        Assert.Equal(("Dr B", "doctor2", "Dr A", "0100"),
            (sheet.Cell(3, 1).GetString(), sheet.Cell(3, 2).GetString(), sheet.Cell(4, 1).GetString(), sheet.Cell(4, 2).GetString()));
        var users = f.Db.DoctorUsers.OrderBy(u => u.DoctorId).ToList();
        // After the export, two logins are active, one for each doctor.
        Assert.Equal(2, users.Count(u => !u.IsDeleted));
        // Column 3 holds the new plain password, and it must verify against the stored hash of
        // doctor 1's login, which comes first when ordered by DoctorId.
        Assert.True(IdentityHelper.VerifyPassword(users[0].PasswordHash, sheet.Cell(4, 3).GetString()));
    }

    [Fact]
    public async Task APayoutIsPostedToTheCashBookAndLeavesItWhenNoLongerPaidOut()
    {
        var money = f.Get<IDoctorMoneyTransactionService>();
        f.Seed(new Doctor { DoctorId = 1, ClinicId = C, Name = "A" });
        // Without a locker the payout is refused and nothing is posted.
        Assert.Null(await money.Insert(new DoctorMoneyTransactionViewModel { DoctorId = 1, Out = 300, ClinicBranchId = B }, C, U));

        var paid = await money.Insert(new DoctorMoneyTransactionViewModel { DoctorId = 1, Out = 300, ClinicBranchId = B, ClinicLockerId = L }, C, U);
        var cash = f.Db.ClinicMoneyTransactions.Single();
        // The payout becomes a cash book row of type DoctorExpense with the same 300, and the
        // doctor transaction keeps that row's id.
        Assert.Equal((300f, ClinicMoneyTransactionTypeEnum.DoctorExpense, cash.ClinicMoneyTransactionId), (cash.Out, cash.TransactionTypeId, paid.ClinicMoneyTransactionId));
        f.Seed(new DoctorMoneyTransaction { ClinicId = C, DoctorId = 1, ClinicBranchId = B, In = 120, TransactionDate = DateTime.UtcNow });
        var totals = Json(await money.Statistics(new DoctorMoneyTransactionSearchModel { DoctorId = 1 }, C, U));
        // Statistics sums over the doctor's rows: In is the seeded 120 and Out is the 300 payout.
        Assert.Equal((120, 300), (totals.GetProperty("TotalIn").GetInt32(), totals.GetProperty("TotalOut").GetInt32()));
        // The date is applied only with this permission. The edit below also clears the cash book
        // id, yet the single linked row is still updated to 200 and the new date.
        f.Grant(PartTypeEnum.DoctorIncome, PermissionTypeEnum.ChangeFinancialProcessDate);
        (paid.Out, paid.TransactionDate, paid.ClinicMoneyTransactionId) = (200, new DateTime(2026, 3, 1), null);
        Assert.NotNull(await money.Edit(paid, C, U));
        cash = f.Db.ClinicMoneyTransactions.Single();
        Assert.Equal((200f, new DateTime(2026, 3, 1)), (cash.Out, cash.TransactionDate));

        // Turning the row into money in (Out 0, In 50) removes its cash book row, while the doctor
        // transaction stays, so Search still counts 2.
        paid.Out = 0;
        paid.In = 50;
        Assert.NotNull(await money.Edit(paid, C, U));
        Assert.Empty(f.Db.ClinicMoneyTransactions);
        Assert.Equal(2, (await money.Search(new DoctorMoneyTransactionSearchModel { DoctorId = 1, Take = 10 }, C, U)).Total);
        Assert.True(await money.Delete(paid.DoctorMoneyTransactionId!.Value, C, U));
        Assert.Single(f.Db.DoctorMoneyTransactions);
    }

    [Fact]
    public async Task TheShareFollowsTheDoctorsRatioForTheOperationAndIsDroppedForAReturn()
    {
        SeedOperations();
        f.Seed(new Patient { PatientId = 1, ClinicId = C },
            new DoctorOperationRatio { ClinicId = C, DoctorRatio = 10, CenterRatio = 10, Code = 1 },
            new DoctorOperationRatio { ClinicId = C, DoctorId = 1, OperationCategoryId = 1, DoctorRatio = 40, CenterRatio = 30, Code = 2 },
            new OperationRecord { OperationRecordId = 1, ClinicId = C, CreatedId = U, ClinicBranchId = B, PatientId = 1, OperationId = 1, DoctorId = 1, IsDoctorCase = true,
                OperationRecordReceipt = [new() { Paid = 1000, CreatedId = U }], OperationRecordConsumable = [new() { Price = 200 }] });
        var ratios = f.Get<IDoctorOperationRatioService>();
        var record = f.Db.OperationRecords.Single();

        // Worked case: receipts of 1000 minus consumables of 200 leave 800. The ratio for doctor 1
        // and category 1 wins over the general one, and as a doctor case 40% gives 320. That 320
        // is stored on the record and as the doctor's In.
        Assert.True(await ratios.UpdateDoctorRatio(1, C, U));
        Assert.Equal((320f, 320f), (record.DoctorCost, f.Db.DoctorMoneyTransactions.Single().In));
        record.IsDoctorCase = false;
        // Not a doctor case: the same ratio's CenterRatio applies, 30% of 800 = 240, and the
        // existing transaction is updated rather than a second one added.
        Assert.True(await ratios.UpdateDoctorRatio(1, C, U));
        Assert.Equal(240f, f.Db.DoctorMoneyTransactions.Single().In);
        record.IsReturned = true;
        // A returned record zeroes the share and removes its doctor transaction.
        Assert.True(await ratios.UpdateDoctorRatio(1, C, U));
        Assert.Equal(0f, record.DoctorCost);
        Assert.Empty(f.Db.DoctorMoneyTransactions);

        Assert.Equal([1], await ratios.GetAllOperationRecordIds(C));
        Assert.Equal(1, (await ratios.Search(new DoctorOperationRatioSearchModel { DoctorId = 1, Take = 10 }, C, U)).Total);

        // Operation 15 has no category and is one of the operations that earn the doctor nothing.
        f.Seed(new Operation { OperationId = 15, ClinicId = C, Name = "Consultation" },
            new OperationRecord { OperationRecordId = 2, ClinicId = C, CreatedId = U, ClinicBranchId = B, PatientId = 1, OperationId = 15, DoctorId = 1,
                OperationRecordReceipt = [new() { Paid = 500, CreatedId = U }] });
        Assert.True(await ratios.UpdateDoctorRatio(2, C, U));
        // Record 1's transaction is gone by now, so the single transaction left is record 2's, and
        // it carries 0.
        Assert.Equal(0f, f.Db.DoctorMoneyTransactions.Single().In);
    }

    [Fact]
    public async Task TheDoctorsOwnOperationTimeComesBeforeTheCategorysTimeForAnyDoctor()
    {
        SeedOperations();
        var times = f.Get<IDoctorOperationTimeService>();
        f.Seed(new DoctorOperationTime { ClinicId = C, OperationCategoryId = 1, TimePerMinute = 45 });
        // The seeded time (45, no doctor, no operation) covers the whole category; the doctor's
        // own 20 for operation 1 should take precedence over it.
        var own = await times.Insert(new DoctorOperationTimeViewModel { DoctorId = 1, OperationId = 1, TimePerMinute = 20 }, C, U);

        Assert.Equal(20, await times.CalculateDoctorOperationTime(1, 1, C, U));
        // Operation 1 takes the doctor's 20 and operation 2 falls back to the category's 45,
        // giving 65. After the edit to 25 the sum is 70, and after the delete operation 1 falls
        // back to 45.
        Assert.Equal(65, await times.CalculateDoctorOperationTime([1, 2], 1, C, U));
        own.TimePerMinute = 25;
        await times.Edit(own, C, U);
        Assert.Equal(70, await times.CalculateDoctorOperationTime([1, 2], 1, C, U));
        Assert.Equal(1, (await times.Search(new DoctorOperationTimeSearchModel { DoctorId = 1, Take = 10 }, C, U)).Total);
        Assert.True(await times.Delete(own.DoctorOperationTimeId!.Value, C, U));
        Assert.Equal(45, await times.CalculateDoctorOperationTime(1, 1, C, U));
    }

    [Fact]
    public async Task WorkingHoursAreAddedEditedPagedAndDeleted()
    {
        f.Seed(new Doctor { DoctorId = 1, ClinicId = C, Name = "A" });
        var hours = f.Get<IDoctorWorkingTimeService>();
        // Only the start is set here; the end is added by the edit below.
        var monday = await hours.Insert(new DoctorWorkingTimeViewModel { DoctorId = 1, DayOfWeek = 1, StartTime = TimeSpan.FromHours(9) }, C, U);
        await hours.Insert(new DoctorWorkingTimeViewModel { DoctorId = 1, DayOfWeek = 2 }, C, U);
        monday.EndTime = TimeSpan.FromHours(17);
        Assert.Equal(TimeSpan.FromHours(17), (await hours.Edit(monday, C, U)).EndTime);

        // With Skip 1 and Take 1, Total still counts both rows, and the page holds the day-2 row.
        var secondPage = await hours.Search(new DoctorWorkingTimeSearchModel { DoctorId = 1, Skip = 1, Take = 1 }, C, U);
        Assert.Equal((2, 1), (secondPage.Total, Json(secondPage.Data)[0].GetProperty("DayOfWeek").GetInt32()));
        Assert.True(await hours.Delete(monday.DoctorWorkingTimeId!.Value, C, U));
        Assert.Single(f.Db.DoctorWorkingTimes);
    }

    [Fact]
    public async Task NursesAreAddedPickedPagedEditedAndDeleted()
    {
        var nurses = f.Get<INurseService>();
        var amal = await nurses.Insert(new NurseViewModel { Name = "Amal", Mobile = "0111" }, C, U);
        await nurses.Insert(new NurseViewModel { Name = "Basma", Mobile = "0122" }, C, U);
        amal.Name = "Amal S";
        await nurses.Edit(amal, C, U);

        // The term matches only the second nurse's mobile, but the id passed as the second
        // argument adds the first nurse ahead of it.
        var picked = (List<NurseViewModel>)await nurses.SearchByTerm("0122", amal.NurseId.ToString()!, C, U);
        Assert.Equal(["Amal S", "Basma"], picked.Select(n => n.Name));
        Assert.Single((List<NurseViewModel>)await nurses.SearchByTerm("0111", amal.NurseId.ToString()!, C, U)); // included and matching: once
        // Total counts both nurses, and the page at Skip 1 holds the first-added nurse, so the
        // default order puts it second.
        var secondPage = await nurses.Search(new NurseSearchModel { Skip = 1, Take = 1 }, C, U);
        Assert.Equal((2, "Amal S"), (secondPage.Total, Assert.Single((List<NurseViewModel>)secondPage.Data!).Name));
        Assert.True(await nurses.Delete(amal.NurseId!.Value, C, U));
        Assert.Single(f.Db.Nurses);
    }
}
