// The host's part, as the clinic web API does it: DI, a SQLite database, a first call.
using ClinicService;
using ClinicService.TuningSection;
using HealthyPlusModel;
using HealthyPlusModel.TuningSection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

var file = args.Length > 0 ? args[0] : "clinic.db";
using var provider = new ServiceCollection()
    .AddClinicServices(o => o.UseSqlite($"Data Source={file}"))
    .BuildServiceProvider();
using var scope = provider.CreateScope();

var db = scope.ServiceProvider.GetRequiredService<HealthyPlusContext>();
if (db.Database.EnsureCreated())
{
    db.Countries.AddRange(new Country { CountryId = 1, NameEn = "Egypt", NameAr = "مصر" }, new Country { CountryId = 2, NameEn = "Jordan", NameAr = "الأردن" });
    db.States.AddRange(new State { StateId = 1, CountryId = 1, NameEn = "Cairo", NameAr = "القاهرة" }, new State { StateId = 2, CountryId = 1, NameEn = "Giza", NameAr = "الجيزة" });
    db.SaveChanges();
}

const int clinicId = 1;
const string clinicUserId = "example-user";
foreach (var country in await scope.ServiceProvider.GetRequiredService<ICountryService>().GetAll())
{
    Console.WriteLine($"{country.CountryId} {country.NameEn}");
    foreach (var state in await scope.ServiceProvider.GetRequiredService<IStateService>().GetAll(country.CountryId, clinicId, clinicUserId))
    {
        Console.WriteLine($"  {state.StateId} {state.NameEn}");
    }
}
