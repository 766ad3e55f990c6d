/*
 * Tests that the address and patient-form lookup services return the seeded reference rows. The
 * address lists are filtered by a parent id, and the form lists come back unfiltered. Each test
 * seeds entities into its own fixture, resolves the services from it and checks the returned
 * names.
 */
using ClinicService.TuningSection;
using HealthyPlusModel.TuningSection;

namespace ClinicService.Tests;

public class TuningTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets a fresh fixture and the
    /// seeded rows do not carry over; Dispose releases it afterwards.
    /// </summary>
    private readonly ClinicFixture f = new();

    public void Dispose() => f.Dispose();

    [Fact]
    public async Task AddressPickersNarrowFromCountryToTownship()
    {
        // Each level gets two rows under different parents, so a filter that ignored the parent id
        // would return two rows and fail Assert.Single.
        f.Seed(
            new Country { CountryId = 1, NameEn = "Egypt" }, new Country { CountryId = 2, NameEn = "Jordan" },
            new State { StateId = 1, CountryId = 1, NameEn = "Cairo" }, new State { StateId = 2, CountryId = 2, NameEn = "Amman" },
            new Town { TownId = 1, StateId = 1, NameEn = "Nasr City" }, new Town { TownId = 2, StateId = 2, NameEn = "Abdoun" },
            new Township { TownshipId = 1, TownId = 1, NameEn = "District 7" }, new Township { TownshipId = 2, TownId = 2, NameEn = "South" });

        var countries = await f.Get<ICountryService>().GetAll();
        var states = await f.Get<IStateService>().GetAll(1, ClinicFixture.ClinicId, ClinicFixture.UserId);
        var towns = await f.Get<ITownService>().GetAll(1, ClinicFixture.ClinicId, ClinicFixture.UserId);
        var townships = await f.Get<ITownshipService>().GetAll(1, ClinicFixture.ClinicId, ClinicFixture.UserId);

        // The names are sorted first because the test does not depend on the order the countries
        // come back in.
        Assert.Equal(new[] { "Egypt", "Jordan" }, countries.Select(c => c.NameEn).OrderBy(n => n));
        Assert.Equal("Cairo", Assert.Single(states).NameEn);
        Assert.Equal("Nasr City", Assert.Single(towns).NameEn);
        Assert.Equal("District 7", Assert.Single(townships).NameEn);
        // A parent id with no children gives an empty list.
        Assert.Empty(await f.Get<IStateService>().GetAll(99, ClinicFixture.ClinicId, ClinicFixture.UserId));
    }

    [Fact]
    public async Task PatientFormListsReturnEveryRow()
    {
        f.Seed(
            new BloodType { BloodTypeId = 1, NameEn = "A+" }, new BloodType { BloodTypeId = 2, NameEn = "O-" },
            new MaritalStatus { MaritalStatusId = 1, NameEn = "Single" },
            new HeardAboutUs { HeardAboutUsId = 1, NameEn = "Friend", NameAr = "صديق" });

        Assert.Equal(2, (await f.Get<IBloodTypeService>().GetAll()).Count);
        Assert.Equal("Single", Assert.Single(await f.Get<IMaritalStatusService>().GetAll()).NameEn);
        // Checking NameAr shows the Arabic name is carried through, not only NameEn.
        Assert.Equal("صديق", Assert.Single(await f.Get<IHeardAboutUsService>().GetAll()).NameAr);
    }
}
