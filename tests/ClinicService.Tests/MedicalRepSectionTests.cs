/*
 * Tests the medical rep services. Reps and promotional companies go through insert, search, edit
 * and delete. The clinic has one visit settings row, and doctors who take rep visits get weekly
 * time slots. Active flags decide what the pick lists show, while searches also return inactive
 * rows. Each test starts with a fresh fixture and passes the clinic and user constants to every
 * call.
 */
using System.Text.Json;
using ClinicModel.MedicalRepSection;
using ClinicService.MedicalRepSection;
using HealthyPlusModel.MedicalRepSection;
using HealthyPlusModel.MedicalStaffSection;

namespace ClinicService.Tests;

public class MedicalRepSectionTests : IDisposable
{
    private const int C = ClinicFixture.ClinicId;
    private const string U = ClinicFixture.UserId;
    private readonly ClinicFixture f = new();

    public void Dispose() => f.Dispose();

    [Fact]
    public async Task RepsAreAddedSearchedPickedEditedAndDeleted()
    {
        f.Seed(new PromotionalCompany { PromotionalCompanyId = 1, ClinicId = C, Name = "Pharma One", IsActive = true });
        var reps = f.Get<IMedicalRepService>();
        var sara = await reps.Insert(new MedicalRepViewModel { Name = "Sara", Mobile = "0100", IsActive = true, PromotionalCompanyId = 1 }, C, U);
        // This rep is inactive and has no company, so the pick list leaves them out unless their
        // id is passed as the chosen value.
        var omar = await reps.Insert(new MedicalRepViewModel { Name = "Omar", Mobile = "0111", IsActive = false }, C, U);

        // GetById fills the company name from the company linked by PromotionalCompanyId.
        Assert.Equal("Pharma One", (await reps.GetById(sara.MedicalRepId, C, U)).PromotionalCompanyName);
        // The mobile filter matches 0111 but not 0100, so the total is 1.
        Assert.Equal(1, (await reps.Search(new MedicalRepSearchModel { Mobile = "011", Take = 10 }, C, U)).Total);
        // An empty term with no chosen id lists only active reps. Passing the inactive rep's id as
        // chosen adds them, which gives two.
        var picked = JsonSerializer.SerializeToElement(await reps.SearchByTerm("", null, C, U));
        Assert.Equal("Sara", Assert.Single(picked.EnumerateArray()).GetProperty("Name").GetString());
        var withChosen = JsonSerializer.SerializeToElement(await reps.SearchByTerm("", omar.MedicalRepId.ToString(), C, U));
        Assert.Equal(2, withChosen.GetArrayLength());
        // GetAll throws for reps in this setup; the test accepts any exception type.
        await Assert.ThrowsAnyAsync<Exception>(() => reps.GetAll(C, U));

        sara.Mobile = "0199";
        Assert.Equal("0199", (await reps.Edit(sara, C, U)).Mobile);
        // After delete, GetById returns null rather than throwing.
        Assert.True(await reps.Delete(omar.MedicalRepId, C, U));
        Assert.Null(await reps.GetById(omar.MedicalRepId, C, U));
    }

    [Fact]
    public async Task CompaniesAreListedActiveOnlyAndSearched()
    {
        var companies = f.Get<IPromotionalCompanyService>();
        await companies.Insert(new PromotionalCompanyViewModel { Name = "Pharma One", IsActive = true }, C, U);
        var old = await companies.Insert(new PromotionalCompanyViewModel { Name = "Pharma Two", IsActive = false }, C, U);

        // GetAll lists only active companies, while Search by name also counts the inactive one,
        // which gives two.
        var list = JsonSerializer.SerializeToElement(await companies.GetAll(C, U));
        Assert.Equal("Pharma One", Assert.Single(list.EnumerateArray()).GetProperty("Name").GetString());
        Assert.Equal(2, (await companies.Search(new PromotionalCompanySearchModel { Name = "Pharma", Take = 10 }, C, U)).Total);
        Assert.True(await companies.Delete(old.PromotionalCompanyId, C, U));
    }

    [Fact]
    public async Task VisitSettingsDoctorsAndSlots()
    {
        var settings = f.Get<IMedicalRepVisitSettingsService>();
        // With nothing saved, the settings come back with a 30-minute default.
        Assert.Equal(30, (await settings.GetSettings(C, U)).VisitDurationMinutes);
        await settings.SaveSettings(new MedicalRepVisitSettingsViewModel { VisitDurationMinutes = 20, MinDaysBetweenSameDoctorVisit = 14 }, C, U);
        // Saving again updates the one settings row instead of adding another, so the last value,
        // 15, is read back.
        await settings.SaveSettings(new MedicalRepVisitSettingsViewModel { VisitDurationMinutes = 15, MinDaysBetweenSameDoctorVisit = 14 }, C, U);
        Assert.Equal(15, (await settings.GetSettings(C, U)).VisitDurationMinutes);
        Assert.Single(f.Db.MedicalRepVisitSettings);

        f.Seed(new Doctor { DoctorId = 1, ClinicId = C, Name = "Dr. Adel", IsActive = true, AcceptsRepVisits = true },
            new Doctor { DoctorId = 2, ClinicId = C, Name = "Dr. Mona", IsActive = true, AcceptsRepVisits = false });
        var times = f.Get<IDoctorRepVisitTimeService>();
        // At first only doctor 1 accepts rep visits. The settings list shows both doctors, and
        // switching doctor 2 on makes two accepting doctors.
        Assert.Single(await times.GetDoctorsAcceptingVisits(C, U));
        Assert.Equal(2, (await times.GetDoctorsForSettings(C, U)).Count);
        Assert.True(await times.ToggleDoctorAcceptsRepVisits(2, true, C, U));
        Assert.Equal(2, (await times.GetDoctorsAcceptingVisits(C, U)).Count);

        var slot = new DoctorRepVisitTimeViewModel { DayOfWeek = 1, FromTime = TimeSpan.FromHours(9), ToTime = TimeSpan.FromHours(10) };
        // The second save leaves doctor 1 with a single slot, so it does not add to what the first
        // save stored. The saved slot carries the doctor's name and day 1.
        Assert.True(await times.SaveDoctorTimes(1, [slot, new() { DayOfWeek = 3 }], C, U));
        Assert.True(await times.SaveDoctorTimes(1, [slot], C, U));
        var saved = Assert.Single(await times.GetByDoctor(1, C, U));
        Assert.Equal(("Dr. Adel", 1), (saved.DoctorName, saved.DayOfWeek));
    }
}
