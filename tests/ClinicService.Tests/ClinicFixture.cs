using ClinicService;
using HealthyPlusCore.Enums.Table;
using HealthyPlusModel;
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.ClinicUserSection;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace ClinicService.Tests;

/// <summary>
/// The host's part, as the web API does it: AddClinicServices on an in-memory SQLite database
/// (one open connection), the schema, and a clinic with one branch, its room, stock and locker,
/// a clinic user and the user's links to them.
/// </summary>
public sealed class ClinicFixture : IDisposable
{
    public const int ClinicId = 1;
    public const int BranchId = 1;
    public const int RoomId = 1;
    public const int StockId = 1;
    public const int LockerId = 1;
    public const string UserId = "user-1";

    private readonly SqliteConnection connection = new("DataSource=:memory:");
    private readonly ServiceProvider provider;
    private readonly IServiceScope scope;

    /// <param name="host">More of the host's part, e.g. settings it configures.</param>
    public ClinicFixture(Action<IServiceCollection>? host = null)
    {
        connection.Open();
        var services = new ServiceCollection().AddClinicServices(o => o.UseSqlite(connection));
        host?.Invoke(services);
        provider = services.BuildServiceProvider();
        scope = provider.CreateScope();
        Db.Database.EnsureCreated();

        Db.Clinics.Add(new Clinic { ClinicId = ClinicId });
        Db.ClinicBranches.Add(new ClinicBranch { ClinicBranchId = BranchId, ClinicId = ClinicId, UtcOffset = "02:00" });
        Db.ClinicUsers.Add(new ClinicUser { Id = UserId, ClinicId = ClinicId });
        Db.AddRange(
            new ClinicRoom { ClinicRoomId = RoomId, ClinicId = ClinicId, ClinicBranchId = BranchId },
            new ClinicStock { ClinicStockId = StockId, ClinicId = ClinicId, ClinicBranchId = BranchId },
            new ClinicLocker { ClinicLockerId = LockerId, ClinicId = ClinicId, ClinicBranchId = BranchId });
        Db.ClinicUserClinicBranchs.Add(new ClinicUserClinicBranch { ClinicUserId = UserId, ClinicBranchId = BranchId });
        Db.ClinicUserClinicRooms.Add(new ClinicUserClinicRoom { ClinicUserId = UserId, ClinicRoomId = RoomId });
        Db.ClinicUserClinicStocks.Add(new ClinicUserClinicStock { ClinicUserId = UserId, ClinicStockId = StockId });
        Db.ClinicUserClinicLockers.Add(new ClinicUserClinicLocker { ClinicUserId = UserId, ClinicLockerId = LockerId });
        Db.SaveChanges();
    }

    public HealthyPlusContext Db => Get<HealthyPlusContext>();

    public T Get<T>() where T : notnull => scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>Adds rows straight to the database, as data already there.</summary>
    public void Seed(params object[] rows)
    {
        Db.AddRange(rows);
        Db.SaveChanges();
    }

    /// <summary>Gives the fixture's user one permission on one part in the fixture's clinic.</summary>
    public void Grant(PartTypeEnum part, PermissionTypeEnum permission) =>
        Seed(new ClinicUserPermission { ClinicUserId = UserId, ClinicId = ClinicId, PartType = part, PermissionType = permission });

    public void Dispose()
    {
        scope.Dispose();
        provider.Dispose();
        connection.Dispose();
    }
}
