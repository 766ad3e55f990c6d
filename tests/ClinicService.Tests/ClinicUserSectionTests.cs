using ClinicService.ClinicUserSection;
using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Helpers;
using HealthyPlusCore.Models.Security;
using HealthyPlusModel.ClinicUserSection;

namespace ClinicService.Tests;

/// <summary>Clinic-user accounts through IClinicUserService, as sign-in and the other services call it.</summary>
public class ClinicUserSectionTests : IDisposable
{
    private readonly ClinicFixture f = new();
    private readonly IClinicUserService service;

    public ClinicUserSectionTests()
    {
        service = f.Get<IClinicUserService>();
    }

    public void Dispose() => f.Dispose();

    [Fact]
    public async Task CheckPermissionGrantsOnlyTheGrantedPermissionOnThePartInTheClinic()
    {
        f.Grant(PartTypeEnum.Expense, PermissionTypeEnum.Add);

        Assert.True(await service.CheckPermission(ClinicFixture.UserId, ClinicFixture.ClinicId, PartTypeEnum.Expense, PermissionTypeEnum.Add));
        Assert.False(await service.CheckPermission(ClinicFixture.UserId, ClinicFixture.ClinicId, PartTypeEnum.Expense, PermissionTypeEnum.Delete));
        Assert.False(await service.CheckPermission(ClinicFixture.UserId, ClinicFixture.ClinicId, PartTypeEnum.Booking, PermissionTypeEnum.Add));
        Assert.False(await service.CheckPermission(ClinicFixture.UserId, 2, PartTypeEnum.Expense, PermissionTypeEnum.Add));
    }

    [Fact]
    public async Task CanEditRefusesRecordsDatedBeforeTheEditWindow()
    {
        f.Seed(new ClinicUserEditPermission { ClinicUserId = ClinicFixture.UserId, ClinicId = ClinicFixture.ClinicId, PartType = PartTypeEnum.Expense, AllowedDays = 3 });

        Assert.True(await service.CanEditAsync(ClinicFixture.UserId, ClinicFixture.ClinicId, PartTypeEnum.Expense, DateTime.UtcNow.AddDays(-3)));
        Assert.False(await service.CanEditAsync(ClinicFixture.UserId, ClinicFixture.ClinicId, PartTypeEnum.Expense, DateTime.UtcNow.AddDays(-4)));
        Assert.True(await service.CanEditAsync(ClinicFixture.UserId, ClinicFixture.ClinicId, PartTypeEnum.Booking, DateTime.UtcNow.AddYears(-1)));
    }

    [Fact]
    public async Task ChangedPasswordSignsInAndTheOldOneNoLonger()
    {
        var user = f.Db.ClinicUsers.Single();
        user.UserName = "sara";
        user.PasswordHash = IdentityHelper.HashPassword("old-pass");
        f.Db.SaveChanges();

        Assert.Equal(0, await service.ChangePassword(new ChangePassword { OldPassword = "wrong", NewPassword = "new-pass" }, ClinicFixture.ClinicId, ClinicFixture.UserId));
        Assert.Equal(1, await service.ChangePassword(new ChangePassword { OldPassword = "old-pass", NewPassword = "new-pass" }, ClinicFixture.ClinicId, ClinicFixture.UserId));

        var valid = await service.IsValidUser("sara", "new-pass");
        Assert.True(valid.IsValidUser);
        Assert.Equal((ClinicFixture.UserId, ClinicFixture.ClinicId), (valid.UserId, valid.ClinicId));
        Assert.False((await service.IsValidUser("sara", "old-pass")).IsValidUser);
    }

    [Fact]
    public async Task RefreshTokenIsFoundUntilRemovedOrExpired()
    {
        var now = DateTime.UtcNow;
        Assert.Equal(1, await service.SaveRefreshToken(new ClinicUserRefreshToken { Id = "r1", ClinicUserId = ClinicFixture.UserId, Token = "live", IssuedUtc = now, ExpiresUtc = now.AddDays(1) }));
        await service.SaveRefreshToken(new ClinicUserRefreshToken { Id = "r2", ClinicUserId = ClinicFixture.UserId, Token = "old", IssuedUtc = now.AddDays(-2), ExpiresUtc = now.AddDays(-1) });

        Assert.Equal(ClinicFixture.UserId, (await service.GetRefreshToken("live")).ClinicUserId);
        Assert.Null(await service.GetRefreshToken("old"));
        Assert.Equal(1, await service.RemoveRefreshToken("live"));
        Assert.Null(await service.GetRefreshToken("live"));
    }

    [Fact]
    public async Task RestrictedUserReachesOnlyItsDoctor()
    {
        Assert.True(await service.ValidateDoctorAccessAsync(ClinicFixture.UserId, ClinicFixture.ClinicId, 9));

        f.Db.ClinicUsers.Single().RestrictedDoctorId = 7;
        f.Db.SaveChanges();

        Assert.Equal(7, await service.GetRestrictedDoctorIdAsync(ClinicFixture.UserId));
        Assert.True(await service.ValidateDoctorAccessAsync(ClinicFixture.UserId, ClinicFixture.ClinicId, 7));
        Assert.False(await service.ValidateDoctorAccessAsync(ClinicFixture.UserId, ClinicFixture.ClinicId, 9));
    }

    [Fact]
    public async Task MenuHoldsTheUsersModulesInTheClinicOnly()
    {
        f.Seed(new Module { ModuleId = 1, Name = "Bookings" }, new Module { ModuleId = 2, Name = "Stock" },
            new ClinicUserModule { ClinicUserId = ClinicFixture.UserId, ClinicId = ClinicFixture.ClinicId, ModuleId = 1 },
            new ClinicUserModule { ClinicUserId = ClinicFixture.UserId, ClinicId = 2, ModuleId = 2 });

        var menu = await service.GetMenu(ClinicFixture.ClinicId, ClinicFixture.UserId);

        Assert.Equal("Bookings", Assert.Single(menu).Name);
    }
}
