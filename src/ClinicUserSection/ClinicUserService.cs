/*
 * Answers clinic-user account queries against the HealthyPlusContext inherited from BaseService,
 * mapping entities to view models through the shared Mapper. Display reads use AsNoTracking, while
 * password and photo changes load a tracked user, set one property and call SaveChangesAsync.
 * Refresh-token removal instead runs ExecuteDeleteAsync straight in the database, outside the
 * change tracker. Sign-in and password change share IdentityHelper.VerifyPassword,
 * ValidateDoctorAccessAsync builds on GetRestrictedDoctorIdAsync, and CanEditAsync measures its
 * window from the current UTC day.
 */
using System.Text.Json;
using AutoMapper;
using Chronicle.Services;
using ClinicModel.ClinicUserSection;
using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Helpers;
using HealthyPlusCore.Models.Security;
using HealthyPlusModel;
using HealthyPlusModel.ClinicUserSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace ClinicService.ClinicUserSection
{
    /// <summary>
    /// Clinic-user accounts: sign-in check, refresh tokens, password, permissions, edit windows,
    /// menu, settings and the doctor a user may be restricted to.
    /// </summary>
    public class ClinicUserService : BaseService, IClinicUserService
    {
        /// <summary>
        /// Passes every dependency straight to BaseService; the class declares no state of its own.
        /// </summary>
        public ClinicUserService(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IMapper mapper, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor) : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
        }

        public async Task<IsValidUserModel> IsValidUser(string username, string password)
        {
            // The match is on exact user name only, with no clinic filter; if several rows share a
            // name, whichever comes first is the one checked.
            var user = await db.ClinicUsers.AsNoTracking().FirstOrDefaultAsync(s => s.UserName == username);
            // An unknown name and a wrong password both return the same model built with no values
            // set, so a caller cannot tell which check failed.
            if (user == null || !IdentityHelper.VerifyPassword(user.PasswordHash, password))
            {
                return new IsValidUserModel();
            }

            // Ids and the mapped user are filled in only on this success path.
            return new IsValidUserModel
            {
                IsValidUser = true,
                UserId = user.Id,
                ClinicId = user.ClinicId,
                User = Mapper.Map<ClinicUserViewModel>(user)
            };
        }

        /// <summary>
        /// The number of rows saved, or -1 when saving fails.
        /// </summary>
        public async Task<int> SaveRefreshToken(ClinicUserRefreshToken refresh)
        {
            // On failure the error is logged against the token's user and -1 is returned instead
            // of throwing, so callers must test the result.
            try
            {
                await db.ClinicUserRefreshTokens.AddAsync(refresh);
                return await db.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                await LogError(ex, refresh.ClinicUserId);
                return -1;
            }
        }

        /// <summary>
        /// An expired token is not returned.
        /// </summary>
        public async Task<ClinicUserRefreshToken> GetRefreshToken(string token)
        {
            // Expiry is compared with DateTime.UtcNow, so ExpiresUtc must be stored in UTC; a
            // token expiring at exactly this instant already counts as expired, and no match gives
            // null.
            return await db.ClinicUserRefreshTokens.AsNoTracking()
                .FirstOrDefaultAsync(s => s.Token == token && s.ExpiresUtc > DateTime.UtcNow);
        }

        public async Task<int> RemoveRefreshToken(string token)
        {
            // ExecuteDeleteAsync deletes every row with this token in one statement, without
            // loading rows or calling SaveChanges, and returns how many went, 0 for an unknown
            // token.
            return await db.ClinicUserRefreshTokens.Where(s => s.Token == token).ExecuteDeleteAsync();
        }

        /// <summary>
        /// 0 when the user is not found in the clinic or the old password is wrong.
        /// </summary>
        public async Task<int> ChangePassword(ChangePassword model, int clinicId, string userId)
        {
            // Loaded with tracking so the new hash set below is saved; the clinic filter means a
            // user id from another clinic is treated as not found.
            var user = await db.ClinicUsers.FirstOrDefaultAsync(s => s.Id == userId && s.ClinicId == clinicId);
            if (user == null || !IdentityHelper.VerifyPassword(user.PasswordHash, model.OldPassword))
            {
                return 0;
            }

            user.PasswordHash = IdentityHelper.HashPassword(model.NewPassword);
            return await db.SaveChangesAsync();
        }

        public async Task<bool> CheckPermission(string id, int clinicId, PartTypeEnum partType, PermissionTypeEnum permissionType)
        {
            // True only when one row matches user, clinic, part and permission type exactly; other
            // permission types are not consulted.
            return await db.ClinicUserPermissions.AnyAsync(s => s.ClinicUserId == id && s.ClinicId == clinicId
                && s.PartType == partType && s.PermissionType == permissionType);
        }

        /// <summary>
        /// A record dated before the first day of the user's edit window on the part is refused;
        /// with no window every date may be edited.
        /// </summary>
        public async Task<bool> CanEditAsync(string id, int clinicId, PartTypeEnum partType, DateTime recordDate)
        {
            var window = await db.ClinicUserEditPermissions.AsNoTracking()
                .FirstOrDefaultAsync(s => s.ClinicUserId == id && s.ClinicId == clinicId && s.PartType == partType);

            // Example: with AllowedDays 7 the first allowed day is today (UTC) minus 7, so a
            // record 7 days old passes and one 8 days old fails; AllowedDays 0 allows only today
            // or later, and future dates always pass. Only the date part of recordDate is
            // compared, as given, without conversion to UTC.
            return window == null || recordDate.Date >= DateTime.UtcNow.Date.AddDays(-window.AllowedDays);
        }

        public async Task<object> GetAllPermissions(string id)
        {
            // Spans every clinic of the user, unlike CheckPermission, and returns anonymous
            // objects typed as object, so their shape is set only by this projection.
            return await db.ClinicUserPermissions.AsNoTracking()
                .Where(s => s.ClinicUserId == id)
                .Select(s => new { s.ClinicId, s.PartType, s.PermissionType })
                .ToListAsync();
        }

        public async Task<List<ClinicUserModuleViewModel>> GetMenu(int clinicId, string userId)
        {
            // Ordered by ModuleId; Name and Url are read from the related Module inside the
            // projection, which EF Core turns into a join without needing Include.
            return await db.ClinicUserModules.AsNoTracking()
                .Where(s => s.ClinicUserId == userId && s.ClinicId == clinicId)
                .OrderBy(s => s.ModuleId)
                .Select(s => new ClinicUserModuleViewModel { ModuleId = s.ModuleId, Name = s.Module.Name, Url = s.Module.Url })
                .ToListAsync();
        }

        /// <summary>
        /// The user's settings, an empty object when none are saved, or null for an unknown user.
        /// </summary>
        public async Task<object> GetUserConfig(string clinicUserId)
        {
            var user = await db.ClinicUsers.AsNoTracking().FirstOrDefaultAsync(s => s.Id == clinicUserId);
            // A null ConfigJson is replaced by "{}" so an empty object comes back; malformed JSON
            // in the column makes JsonSerializer throw a JsonException.
            return user == null ? null : JsonSerializer.Deserialize<JsonElement>(user.ConfigJson ?? "{}");
        }

        public async Task<bool> UpdatePhoto(UpdateUserPhotoModel model, int clinicId, string userId)
        {
            // Scoped to the clinic; false only when no such user exists, true once the save
            // completes, and an exception from saving propagates.
            var user = await db.ClinicUsers.FirstOrDefaultAsync(s => s.Id == userId && s.ClinicId == clinicId);
            if (user == null)
            {
                return false;
            }

            user.Photo = model.Photo;
            await db.SaveChangesAsync();
            return true;
        }

        public async Task<List<MedicalOperationTypeEnum>> GetClinicUserMedicalOperationType(string userId)
        {
            // Filters by user only, with no clinic condition; a user with no rows gets an empty
            // list.
            return await db.ClinicUserMedicalOperationTypes
                .Where(s => s.ClinicUserId == userId)
                .Select(s => s.MedicalOperationType)
                .ToListAsync();
        }

        /// <summary>
        /// The ids of the other clinics the user is linked to (live links only).
        /// </summary>
        public async Task<object> SisterClinic(string userId)
        {
            // A link counts only when IsDeleted is false and DeletedDate is null; either marker
            // alone hides it.
            return await db.ClinicUserRelatedClinics
                .Where(s => s.ClinicUserId == userId && !s.IsDeleted && s.DeletedDate == null)
                .Select(s => s.ClinicId)
                .ToListAsync();
        }

        public async Task<int?> GetRestrictedDoctorIdAsync(string clinicUserId)
        {
            // With no matching user the result is the default of the projected value.
            return await db.ClinicUsers
                .Where(s => s.Id == clinicUserId)
                .Select(s => s.RestrictedDoctorId)
                .FirstOrDefaultAsync();
        }

        public async Task<bool> ValidateDoctorAccessAsync(string clinicUserId, int clinicId, int doctorId)
        {
            var restrictedDoctorId = await GetRestrictedDoctorIdAsync(clinicUserId);
            // Access is granted when no restriction is set or it names this doctor; for example a
            // restriction of 5 allows doctorId 5 and refuses 6.
            return restrictedDoctorId == null || restrictedDoctorId == doctorId;
        }

        /// <summary>
        /// Up to 20 name-ordered matches plus the users listed in includeIds (comma separated),
        /// placed first.
        /// </summary>
        public async Task<object> SearchByTerm(string term, string includeIds, int clinicId)
        {
            // Empty or null includeIds gives no ids; the split keeps any spaces, so ids must be
            // given without spaces around the commas to match.
            var ids = string.IsNullOrEmpty(includeIds) ? new string[0] : includeIds.Split(',');

            // Included users are fetched separately, limited to this clinic, so they are returned
            // even when they do not match the term.
            var include = await db.ClinicUsers.AsNoTracking()
                .Where(s => s.ClinicId == clinicId && ids.Contains(s.Id))
                .ToListAsync();
            // An empty term matches everyone; otherwise the term must occur within the name, code
            // or phone number, with a null code or phone skipped.
            var list = await db.ClinicUsers.AsNoTracking()
                .Where(s => s.ClinicId == clinicId && (string.IsNullOrEmpty(term) || s.Name.Contains(term)
                    || (s.Code != null && s.Code.Contains(term)) || (s.PhoneNumber != null && s.PhoneNumber.Contains(term))))
                .OrderBy(s => s.Name)
                .Take(20)
                .ToListAsync();

            // Concat puts included users first and DistinctBy keeps the first copy of each Id, so
            // a user in both lists appears once, in the included position. Example: includeIds
            // "a,b" with 20 matches that contain b gives a, b and the 19 other matches, 21 in all.
            return Mapper.Map<List<ClinicUserViewModel>>(include.Concat(list).DistinctBy(s => s.Id));
        }
    }
}
