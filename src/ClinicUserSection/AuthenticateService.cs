/*
 * Logs a clinic user in and builds the session payload sent back to the client. Both
 * IsAuthenticated overloads fill an IsValidUserModel, one from a username and password and one
 * from an already-loaded ClinicUser, then hand it to AuthenticatedCore. That method loads the
 * clinic, branches, menu, permissions and configuration, stopping with a Message at the first
 * required item that is missing, and then gathers the remaining user data. It signs a JWT and
 * saves a new refresh token, and only then sets IsAuthenticated and AccessToken.
 */
using AutoMapper;
using Chronicle.Services;
using ClinicModel.ClinicUserSection;
using ClinicService.ClinicSection;
using HealthyPlusCore.Helpers;
using HealthyPlusCore.Models.Security;
using HealthyPlusModel.ClinicUserSection;
using Microsoft.Extensions.Options;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.IdentityModel.Tokens;

namespace ClinicService.ClinicUserSection;

public class AuthenticateService : IAuthenticateService
{
    private IClinicUserService _clinicUserService;
    private ClinicService.ClinicSection.IClinicService _clinicService;
    private IMapper _mapper;
    private ClinicService.ClinicSection.IClinicBranchService _clinicBranchService;
    private IUserInterfaceService _userInterfaceService;
    private ClinicService.ClinicSection.IClinicLockerService _clinicLockerService;
    private ClinicService.ClinicSection.IClinicStockService _clinicStockService;
    private ClinicService.ClinicSection.IClinicRoomService _clinicRoomService;
    /// <summary>
    /// Read once from IOptions.Value in the constructor; supplies the signing secret, the issuer
    /// and the access and refresh lifetimes in days.
    /// </summary>
    private readonly TokenManagement tokenManagement;

    public AuthenticateService(IClinicUserService clinicUserService, IOptions<TokenManagement> tokenManagement,
        ClinicService.ClinicSection.IClinicService clinicService, IMapper mapper,
        ClinicService.ClinicSection.IClinicBranchService clinicBranchService,
        IUserInterfaceService userInterfaceService, ClinicService.ClinicSection.IClinicLockerService clinicLockerService,
        ClinicService.ClinicSection.IClinicStockService clinicStockService,
        ClinicService.ClinicSection.IClinicRoomService clinicRoomService)
    {
        this._clinicUserService = clinicUserService;
        this.tokenManagement = tokenManagement.Value;
        this._clinicService = clinicService;
        this._mapper = mapper;
        this._clinicBranchService = clinicBranchService;
        this._userInterfaceService = userInterfaceService;
        this._clinicLockerService = clinicLockerService;
        this._clinicStockService = clinicStockService;
        this._clinicRoomService = clinicRoomService;
    }

    public async Task<IsAuthenticatedModel> IsAuthenticated(TokenRequest request)
    {
        IsAuthenticatedModel model = new IsAuthenticatedModel();

        // Returns the untouched model, with IsAuthenticated not set, when either credential is
        // null or empty, without calling the user service.
        if (string.IsNullOrEmpty(request.Username) || string.IsNullOrEmpty(request.Password))
        {
            return model;
        }

        IsValidUserModel modelValid =
            await this._clinicUserService.IsValidUser(request.Username, request.Password);

        if (!modelValid.IsValidUser || string.IsNullOrEmpty(modelValid.UserId))
        {
            return model;
        }

        model.IsValidUserModel = modelValid;

        return await AuthenticatedCore(model);
    }

    /// <summary>
    /// Builds the validated-user record straight from the ClinicUser entity and marks it valid with
    /// no password check, so any caller holding a ClinicUser gets a token for it.
    /// </summary>
    public async Task<IsAuthenticatedModel> IsAuthenticated(ClinicUser user)
    {
        ClinicUserViewModel userModel = this._mapper.Map<ClinicUserViewModel>(user);
        IsAuthenticatedModel model = new IsAuthenticatedModel
        {
            IsValidUserModel = new IsValidUserModel
            {
                UserId = user.Id,
                IsValidUser = true,
                User = userModel,
                ClinicId = user.ClinicId
            }
        };

        return await AuthenticatedCore(model);
    }

    /// <summary>
    /// Each required lookup that fails sets Message and returns early, leaving IsAuthenticated
    /// unset and AccessToken empty; the order below decides which message a caller sees when
    /// several items are missing.
    /// </summary>
    private async Task<IsAuthenticatedModel> AuthenticatedCore(IsAuthenticatedModel model)
    {
        // Runs first on every login, even when a later check rejects the user.
        await this._userInterfaceService.Check(model.IsValidUserModel.ClinicId);

        var clinic = await this._clinicService.GetById(model.IsValidUserModel.ClinicId);
        if (clinic == null || !clinic.IsActive)
        {
            model.Message = "Clinic is not active or does not exist.";
            return model;
        }

        var branches = await this._clinicBranchService.GetUserBranches(model.IsValidUserModel.ClinicId, model.IsValidUserModel.UserId);
        // Only null is rejected here; an empty branch list passes, unlike the menu check below,
        // which also rejects an empty list.
        if (branches == null)
        {
            model.Message = "User does not have any branches assigned.";
            return model;
        }

        var menu = await this._clinicUserService.GetMenu(model.IsValidUserModel.ClinicId,
            model.IsValidUserModel.UserId);

        if (menu == null || menu.Count == 0)
        {
            model.Message = "User does not have any menu assigned.";
            return model;
        }

        var userPermissions = await this._clinicUserService.GetAllPermissions(model.IsValidUserModel.UserId);

        if (userPermissions == null)
        {
            model.Message = "User does not have any permissions assigned.";
            return model;
        }

        var config = await this._clinicService.GetConfig(model.IsValidUserModel.ClinicId);
        if (config == null)
        {
            model.Message = "Clinic configuration is not available.";
            return model;
        }

        var clinicUserConfig = await this._clinicUserService.GetUserConfig(model.IsValidUserModel.UserId);
        if (clinicUserConfig == null)
        {
            model.Message = "User configuration is not available.";
            return model;
        }

        // Stocks, rooms, lockers, medical operation types, sister clinics and the restricted
        // doctor id are not checked; whatever the services return, including null, goes into the
        // payload.
        var stocks = await this._clinicStockService.GetUserStocks(model.IsValidUserModel.ClinicId,
            model.IsValidUserModel.UserId);

        var rooms = await this._clinicRoomService.GetUserRooms(model.IsValidUserModel.ClinicId,
            model.IsValidUserModel.UserId);

        var lockers = await this._clinicLockerService.GetUserLockers(model.IsValidUserModel.ClinicId,
            model.IsValidUserModel.UserId);

        var userMedicalOperation =
            await this._clinicUserService.GetClinicUserMedicalOperationType(model.IsValidUserModel.UserId);

        var sisterClinic = await this._clinicUserService.SisterClinic(model.IsValidUserModel.UserId);

        var restrictedDoctorId =
            await _clinicUserService.GetRestrictedDoctorIdAsync(model.IsValidUserModel.UserId);
        
        ((ClinicUserViewModel)model.IsValidUserModel.User).RestrictedDoctorId = restrictedDoctorId;

        Claim[] claims ;
        // The token carries only the user id, under the standard name-identifier claim type, and
        // the clinic id; everything else travels in the AccessToken body.
        var claims2 = new[]
        {
            new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier",
                model.IsValidUserModel.UserId), new Claim("ClinicId", model.IsValidUserModel.ClinicId.ToString())
        };
        claims = claims2;

        // With no secret configured, the model comes back with IsAuthenticated not set and no
        // Message.
        if (this.tokenManagement.Secret == null)
        {
            return model;
        }

        // The UTF-8 bytes of the secret form the HMAC-SHA256 key, so the signature can be checked
        // only with the same secret string.
        var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(this.tokenManagement.Secret));

        var creds = new SigningCredentials(key, SecurityAlgorithms.HmacSha256);
        // Audience is null, so no aud claim is written; with AccessExpiration 7, a token made at
        // noon UTC expires at noon UTC seven days later.
        var jwtToken = new JwtSecurityToken(
            this.tokenManagement.Issuer,
            null,
            claims,
            expires: DateTime.UtcNow.AddDays(this.tokenManagement.AccessExpiration),
            signingCredentials: creds
          );

        var refresh = this.BuildRefreshToken(model.IsValidUserModel.UserId);

        // A negative save result ends the login before IsAuthenticated is set, so no token is
        // returned without a stored refresh token.
        if (await this._clinicUserService.SaveRefreshToken(refresh) < 0)
        {
            return model;
        }

        model.IsAuthenticated = true;
        model.AccessToken = new AccessToken
        {
            Token = new JwtSecurityTokenHandler().WriteToken(jwtToken),
            Expiration = DateTime.UtcNow.AddDays(this.tokenManagement.AccessExpiration),
            Refresh = this._mapper.Map<RefreshTokenDto>(refresh),
            Profile = (ClinicUserViewModel)model.IsValidUserModel.User,
            Branches = branches,
            Lockers = lockers,
            Menu = menu,
            Config = config,
            ClinicUserMedicalOperationTypes = userMedicalOperation,
            UserPermissions = userPermissions,
            Stocks = stocks,
            ClinicUserConfig = clinicUserConfig,
            Rooms = rooms,
            ClinicName = clinic.Name,
            ClinicGroup = clinic.ClinicGroup,
            SisterClinics = sisterClinic
        };

        return model;
    }

    /// <summary>
    /// Token is the IdentityHelper.HashPassword output over a new GUID string, and Id is a separate
    /// GUID, so each login creates a new record that lasts RefreshExpiration days from issue.
    /// </summary>
    private ClinicUserRefreshToken BuildRefreshToken(string userId)
    {
        ClinicUserRefreshToken refreshToken = new ClinicUserRefreshToken
        {
            ClinicUserId = userId,
            Token = IdentityHelper.HashPassword(Guid.NewGuid().ToString()),
            ExpiresUtc = DateTime.UtcNow.AddDays(this.tokenManagement.RefreshExpiration),
            IssuedUtc = DateTime.UtcNow,
            Id = Guid.NewGuid().ToString()
        };
        return refreshToken;
    }
}
