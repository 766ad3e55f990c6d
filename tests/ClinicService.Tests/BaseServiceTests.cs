/*
 * Runs BaseService's shared membership and lookup checks against the one clinic ClinicFixture
 * seeds. xUnit builds a new instance for each test, and so a new fixture and in-memory database,
 * so rows one test seeds or soft-deletes never reach another. Ids equal to 1 and user-1 are linked
 * in the seed. Id 2 and user-2 are not, and the tests expect those to throw.
 */
using ClinicService.TuningSection;
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.ClinicUserSection;

namespace ClinicService.Tests;

/// <summary>The membership checks every service runs, through a service the container builds.</summary>
public class BaseServiceTests : IDisposable
{
    private readonly ClinicFixture f = new();
    private readonly BaseService service;

    public BaseServiceTests()
    {
        // The cast throws InvalidCastException here if the registered IStateService does not
        // derive from BaseService, so every test would fail at construction.
        service = (BaseService)f.Get<IStateService>();
    }

    public void Dispose() => f.Dispose();

    [Fact]
    public async Task LinkedBranchRoomStockAndLockerPassAndUnlinkedOnesThrow()
    {
        await service.CheckClinicUserClinicBranch(ClinicFixture.BranchId, ClinicFixture.UserId);
        await service.CheckClinicUserClinicRoom(ClinicFixture.RoomId, ClinicFixture.UserId);
        await service.CheckClinicUserClinicStock(ClinicFixture.StockId, ClinicFixture.UserId);
        await service.CheckClinicUserClinicLocker(ClinicFixture.LockerId, ClinicFixture.UserId);
        // The test expects an empty list of branch ids to pass without throwing.
        await service.CheckClinicUserClinicBranch(new List<int>(), ClinicFixture.UserId);

        await Assert.ThrowsAnyAsync<Exception>(() => service.CheckClinicUserClinicBranch(2, ClinicFixture.UserId));
        await Assert.ThrowsAnyAsync<Exception>(() => service.CheckClinicUserClinicRoom(2, ClinicFixture.UserId));
        await Assert.ThrowsAnyAsync<Exception>(() => service.CheckClinicUserClinicStock(2, ClinicFixture.UserId));
        await Assert.ThrowsAnyAsync<Exception>(() => service.CheckClinicUserClinicLocker(2, ClinicFixture.UserId));
        // One unlinked id in a list is enough to throw. Here the list also holds the linked locker
        // 1, for a user with no links at all.
        await Assert.ThrowsAnyAsync<Exception>(() => service.CheckClinicUserClinicLocker(new List<int> { ClinicFixture.LockerId, 2 }, "user-2"));
    }

    [Fact]
    public async Task DeletedBranchLinkNoLongerCounts()
    {
        // Single holds because the fixture seeds exactly one branch link. Marking it deleted must
        // make both the branch check and the default-branch lookup fail.
        f.Db.ClinicUserClinicBranchs.Single().IsDeleted = true;
        f.Db.SaveChanges();

        await Assert.ThrowsAnyAsync<Exception>(() => service.CheckClinicUserClinicBranch(ClinicFixture.BranchId, ClinicFixture.UserId));
        await Assert.ThrowsAnyAsync<Exception>(() => service.ResolveDefaultClinicBranchId(ClinicFixture.UserId));
    }

    [Fact]
    public async Task RelatedClinicsAlwaysHoldTheCallersClinicOnceAndSkipDeletedLinks()
    {
        // Clinic 1 is both the caller's clinic and a link row, and must still appear once. Clinic
        // 6 is linked but deleted, so it is dropped, leaving { 1, 5 }.
        f.Seed(
            new ClinicUserRelatedClinic { ClinicUserId = ClinicFixture.UserId, ClinicId = ClinicFixture.ClinicId },
            new ClinicUserRelatedClinic { ClinicUserId = ClinicFixture.UserId, ClinicId = 5 },
            new ClinicUserRelatedClinic { ClinicUserId = ClinicFixture.UserId, ClinicId = 6, IsDeleted = true });

        var clinics = await service.GetRelatedClinic(ClinicFixture.ClinicId, ClinicFixture.UserId);

        Assert.Equal(new[] { 1, 5 }, clinics.OrderBy(c => c));
    }

    [Fact]
    public async Task UtcOffsetComesFromALiveBranchOnly()
    {
        // Branch 2 has its own offset but is deleted, so only the fixture's live branch 1 with
        // "02:00" answers.
        f.Seed(new ClinicBranch { ClinicBranchId = 2, ClinicId = ClinicFixture.ClinicId, UtcOffset = "+03:00", IsDeleted = true });

        Assert.Equal("02:00", await service.GetUtcOffsetByClinicBranch(ClinicFixture.BranchId));
        await Assert.ThrowsAnyAsync<Exception>(() => service.GetUtcOffsetByClinicBranch(2));
    }
}
