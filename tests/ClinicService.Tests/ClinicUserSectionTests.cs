/*
 * Tests IClinicUserService and IAuthenticateService on the fixture's clinic user: permissions, the
 * edit window, passwords, refresh tokens, doctor restriction, menus and sign-in. The fixture is
 * built with a TokenManagement configuration, and the sign-in test validates the token it gets
 * back against the same secret and issuer. Most tests change the user or clinic row through f.Db
 * and save before calling the service, which reads the same in-memory database.
 */
using ClinicService.ClinicUserSection;
using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Helpers;
using HealthyPlusCore.Models.Security;
using HealthyPlusModel.ClinicUserSection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using System.Text.Json;

namespace ClinicService.Tests;

/// <summary>Clinic-user accounts through IClinicUserService, as sign-in and the other services call it.</summary>
public class ClinicUserSectionTests : IDisposable
{
    private const string Secret = "a-test-key-of-at-least-32-characters";
    /// <summary>
    /// The host callback adds these TokenManagement settings to the AddClinicServices
    /// registrations. Secret and "clinic-test" must match the validation parameters in the sign-in
    /// test.
    /// </summary>
    private readonly ClinicFixture f = new(s => s.Configure<TokenManagement>(t => { t.Secret = Secret; t.Issuer = "clinic-test"; t.AccessExpiration = 1; t.RefreshExpiration = 7; }));
    private readonly IClinicUserService service;

    public ClinicUserSectionTests()
    {
        service = f.Get<IClinicUserService>();
    }

    public void Dispose() => f.Dispose();

    [Fact]
    public async Task CheckPermissionGrantsOnlyTheGrantedPermissionOnThePartInTheClinic()
    {
        // Only Expense/Add is granted, so changing the permission, the part or the clinic (2) each
        // gives false.
        f.Grant(PartTypeEnum.Expense, PermissionTypeEnum.Add);

        Assert.True(await service.CheckPermission(ClinicFixture.UserId, ClinicFixture.ClinicId, PartTypeEnum.Expense, PermissionTypeEnum.Add));
        Assert.False(await service.CheckPermission(ClinicFixture.UserId, ClinicFixture.ClinicId, PartTypeEnum.Expense, PermissionTypeEnum.Delete));
        Assert.False(await service.CheckPermission(ClinicFixture.UserId, ClinicFixture.ClinicId, PartTypeEnum.Booking, PermissionTypeEnum.Add));
        Assert.False(await service.CheckPermission(ClinicFixture.UserId, 2, PartTypeEnum.Expense, PermissionTypeEnum.Add));
    }

    [Fact]
    public async Task CanEditRefusesRecordsDatedBeforeTheEditWindow()
    {
        // With AllowedDays 3, a record dated 3 days back may still be edited and one dated 4 days
        // back may not. Booking has no such row, and a year-old Booking record is expected to stay
        // editable.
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

        // ChangePassword returns 0 on a wrong old password and 1 once the new one is stored.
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
        // One token expires a day from now and one expired yesterday. GetRefreshToken is expected
        // to find only the live one, and to find nothing after RemoveRefreshToken returns 1.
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
        // With no RestrictedDoctorId any doctor id, here 9, is allowed. Once it is 7, only 7
        // passes.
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
        // The user has module 1 in clinic 1 and module 2 in clinic 2, so the menu for clinic 1
        // must hold only Bookings.
        f.Seed(new Module { ModuleId = 1, Name = "Bookings" }, new Module { ModuleId = 2, Name = "Stock" },
            new ClinicUserModule { ClinicUserId = ClinicFixture.UserId, ClinicId = ClinicFixture.ClinicId, ModuleId = 1 },
            new ClinicUserModule { ClinicUserId = ClinicFixture.UserId, ClinicId = 2, ModuleId = 2 });

        var menu = await service.GetMenu(ClinicFixture.ClinicId, ClinicFixture.UserId);

        Assert.Equal("Bookings", Assert.Single(menu).Name);
    }

    /// <summary>The fixture's user as sign-in needs it: an active clinic, a password and one menu entry.</summary>
    private void ReadyForSignIn()
    {
        // IsActive and the user's changes are not saved here. The SaveChanges inside Seed below
        // saves them, which relies on f.Db giving the same context throughout the fixture's one
        // scope.
        f.Db.Clinics.Single().IsActive = true;
        var user = f.Db.ClinicUsers.Single();
        user.UserName = "sara";
        user.PasswordHash = IdentityHelper.HashPassword("pass");
        f.Seed(new Module { ModuleId = 1, Name = "Bookings" }, new ClinicUserModule { ClinicUserId = ClinicFixture.UserId, ClinicId = ClinicFixture.ClinicId, ModuleId = 1 });
    }

    [Fact]
    public async Task SignInReturnsASignedTokenForTheUserWithItsBranchesRoomsLockersAndStocks()
    {
        ReadyForSignIn();
        var auth = f.Get<IAuthenticateService>();

        var result = await auth.IsAuthenticated(new TokenRequest { Username = "sara", Password = "pass" });

        Assert.True(result.IsAuthenticated);
        var token = result.AccessToken!;
        // Validation uses the configured secret and issuer, skips the audience, and checks the
        // signature and lifetime. A token signed with other settings would throw here.
        var principal = new JwtSecurityTokenHandler().ValidateToken(token.Token, new TokenValidationParameters
        {
            IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(Secret)),
            ValidIssuer = "clinic-test",
            ValidateAudience = false
        }, out _);
        Assert.Equal(ClinicFixture.UserId, principal.FindFirstValue(ClaimTypes.NameIdentifier));
        Assert.Equal("1", principal.FindFirstValue("ClinicId"));
        // Branches, rooms, lockers and stocks are checked through their JSON for the fixture's id
        // 1, so the test does not depend on their element types.
        Assert.Contains("\"ClinicBranchId\":1", JsonSerializer.Serialize(token.Branches));
        Assert.Contains("\"ClinicRoomId\":1", JsonSerializer.Serialize(token.Rooms));
        Assert.Contains("\"ClinicLockerId\":1", JsonSerializer.Serialize(token.Lockers));
        Assert.Contains("\"ClinicStockId\":1", JsonSerializer.Serialize(token.Stocks));
        // Sign-in stores the refresh token it returns as the only refresh-token row. The overload
        // taking the ClinicUser entity must then succeed as well.
        Assert.Equal(token.Refresh!.Token, f.Db.ClinicUserRefreshTokens.Single().Token);
        Assert.True((await auth.IsAuthenticated(f.Db.ClinicUsers.Single())).IsAuthenticated);
    }

    [Fact]
    public async Task SignInFailsOnAWrongPasswordAnInactiveClinicOrAnEmptyMenu()
    {
        ReadyForSignIn();
        var auth = f.Get<IAuthenticateService>();
        var request = new TokenRequest { Username = "sara", Password = "pass" };

        var wrong = await auth.IsAuthenticated(new TokenRequest { Username = "sara", Password = "other" });
        Assert.False(wrong.IsAuthenticated);
        // A wrong password gives no message, unlike the inactive-clinic and empty-menu failures
        // below.
        Assert.Null(wrong.Message);

        f.Db.Clinics.Single().IsActive = false;
        f.Db.SaveChanges();
        Assert.Equal("Clinic is not active or does not exist.", (await auth.IsAuthenticated(request)).Message);

        f.Db.Clinics.Single().IsActive = true;
        // Removing every module link leaves the user with an empty menu, which sign-in refuses.
        f.Db.ClinicUserModules.RemoveRange(f.Db.ClinicUserModules);
        f.Db.SaveChanges();
        var noMenu = await auth.IsAuthenticated(request);
        Assert.False(noMenu.IsAuthenticated);
        Assert.Equal("User does not have any menu assigned.", noMenu.Message);
    }
}
