// The host's part, as the clinic web API does it: DI, a SQLite database, a first call.
using ClinicService;
using ClinicService.ClinicUserSection;
using ClinicService.TuningSection;
using HealthyPlusCore.Helpers;
using HealthyPlusCore.Models.Security;
using HealthyPlusModel;
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.ClinicUserSection;
using HealthyPlusModel.TuningSection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

// The database file is the first command-line argument, else clinic.db, and the value goes into
// the SQLite connection string as it is.
var file = args.Length > 0 ? args[0] : "clinic.db";
// AddClinicServices takes the context options built here, and the token settings for the sign-in
// at the end are bound beside them: signing key, issuer and the two expiration values.
using var provider = new ServiceCollection()
    .AddClinicServices(o => o.UseSqlite($"Data Source={file}"))
    .Configure<TokenManagement>(t => { t.Secret = "example-signing-key-of-32-characters"; t.Issuer = "clinic-example"; t.AccessExpiration = 1; t.RefreshExpiration = 7; })
    .BuildServiceProvider();
using var scope = provider.CreateScope();

var db = scope.ServiceProvider.GetRequiredService<HealthyPlusContext>();
// EnsureCreated returns true only when it creates the database, so a new file gets the seed and a
// later run on the same file skips it.
if (db.Database.EnsureCreated())
{
    // Ids are set by hand so the rows below can refer to one another; both states belong to
    // country 1, and country 2 has none.
    db.Countries.AddRange(new Country { CountryId = 1, NameEn = "Egypt", NameAr = "مصر" }, new Country { CountryId = 2, NameEn = "Jordan", NameAr = "الأردن" });
    db.States.AddRange(new State { StateId = 1, CountryId = 1, NameEn = "Cairo", NameAr = "القاهرة" }, new State { StateId = 2, CountryId = 1, NameEn = "Giza", NameAr = "الجيزة" });
    // The seeded user has clinic 1, the hash of the password admin, branch 1 and module 1, which
    // match the ids and credentials the calls below use.
    db.AddRange(new Clinic { ClinicId = 1, Name = "Example Clinic", IsActive = true }, new ClinicBranch { ClinicBranchId = 1, ClinicId = 1, Name = "Main" },
        new ClinicUser { Id = "example-user", ClinicId = 1, UserName = "admin", PasswordHash = IdentityHelper.HashPassword("admin") },
        new ClinicUserClinicBranch { ClinicUserId = "example-user", ClinicBranchId = 1 }, new Module { ModuleId = 1, Name = "Bookings" },
        new ClinicUserModule { ClinicUserId = "example-user", ClinicId = 1, ModuleId = 1 });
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
var signIn = await scope.ServiceProvider.GetRequiredService<IAuthenticateService>().IsAuthenticated(new TokenRequest { Username = "admin", Password = "admin" });
Console.WriteLine(signIn.IsAuthenticated ? $"Signed in: {signIn.AccessToken!.Token}" : $"Sign-in refused: {signIn.Message}");
