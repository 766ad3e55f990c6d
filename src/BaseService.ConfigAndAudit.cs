/*
 * Shared helpers that derived services such as LoyaltyService use. They read and upsert
 * configuration rows stored as JSON, stamp creation audit fields and a Code on new entities, and
 * generate codes. They also check a user's locker assignment and forward external API call logs,
 * filled in from the current HTTP request. Most helpers only change tracked entities and leave
 * saving to the caller; SetClinicConfig and CreateVersionNotifications call SaveChangesAsync
 * themselves.
 */
using AutoMapper;
using Chronicle.ExceptionManagement;
using Chronicle.Services;

using HealthyPlusCore.Enums;
using HealthyPlusCore.Enums.Table;

using HealthyPlusModel;
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.ClinicUserSection;
using HealthyPlusModel.RealTimeSection;

using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

using System;
using System.Linq;
using System.Security.Claims;
using System.Text.Json;
using System.Threading.Tasks;

namespace ClinicService
{
    public partial class BaseService : IBaseService
    {
        #region dependency injection

        /// <summary>
        /// LogExternalCallAsync hands every external call record to this service after filling in
        /// clinic, route, method and seller email.
        /// </summary>
        public IExternalApiLoggingService externalLogService;
        /// <summary>
        /// AutoMapper instance that derived services use to map between entities and view models;
        /// LoyaltyService maps rate entities and view models in both directions.
        /// </summary>
        public IMapper Mapper { get; set; }
        public IErrorLoggingService errorLogger;
        /// <summary>
        /// Read only through null-conditional access, so with no accessor, no current request or no
        /// user, the claim and request lookups yield null instead of throwing.
        /// </summary>
        private readonly IHttpContextAccessor httpContextAccessor;
        #endregion

        #region Set basic info
        /// <summary>
        /// Finds one Kashier configuration row by clinic and config id and deserializes its JSON
        /// into T. A missing row, an empty JSON string, or JSON that deserializes to null all yield
        /// a fresh default T, so callers never receive null.
        /// </summary>
        public async Task<T> GetKashierConfig<T>(int clinicId, int kashierConfigId) where T : new()
        {
            var kashierConfig = await db.KashierConfigs.FirstOrDefaultAsync(c =>
                c.ClinicId == clinicId && c.KashierConfigId == kashierConfigId);

            if (kashierConfig != null && !string.IsNullOrEmpty(kashierConfig.ConfigJson))
            {
                // No serializer options are passed, so System.Text.Json matches property names
                // case-sensitively and JSON keys must match T's property names exactly.
                return JsonSerializer.Deserialize<T>(kashierConfig.ConfigJson) ?? new T();
            }

            return new T();
        }

        /// <summary>
        /// Upsert keyed on (ClinicId, ConfigId). The value is serialized first, then either copied
        /// onto the existing row's ConfigJson or added as a new row, and it is saved within this
        /// call.
        /// </summary>
        public async Task SetClinicConfig<T>(int clinicId, ClinicConfigTypeEnum configType, T configValue)
        {
            var configEntry = new ClinicConfig
            {
                ClinicId = clinicId,
                ConfigId = configType,
                ConfigJson = JsonSerializer.Serialize(configValue)
            };

            var existingEntry = await db.ClinicConfigs.FirstOrDefaultAsync(c =>
                c.ClinicId == clinicId && c.ConfigId == configType);

            if (existingEntry != null)
                existingEntry.ConfigJson = configEntry.ConfigJson;
            else
                await db.ClinicConfigs.AddAsync(configEntry);
            await db.SaveChangesAsync();
        }

        #endregion

        #region Production

        /// <summary>
        /// Returns a GUID string. The first lookup matches any user of the clinic, so for a clinic
        /// with no users the first GUID is returned without a Code lookup. Otherwise new GUIDs are
        /// drawn until one matches no user's Code.
        /// </summary>
        public async Task<string> GenerateCurrentClinicUserCode(int clinicId)
        {
            var generateCode = Guid.NewGuid().ToString();

            ClinicUser currentClinicUser = await db.ClinicUsers
                .FirstOrDefaultAsync(su => su.ClinicId == clinicId);

            while (currentClinicUser != null)
            {
                generateCode = Guid.NewGuid().ToString();

                currentClinicUser = await db.ClinicUsers
                .FirstOrDefaultAsync(cu => cu.Code == generateCode);
            }

            return generateCode;
        }

        /// <summary>
        /// Adds one active VersionUpdate warning with no start or end date for every clinic. Each
        /// warning is saved separately, so a failure partway leaves the warnings already saved for
        /// earlier clinics in place.
        /// </summary>
        public async Task CreateVersionNotifications(string version)
        {
            var clinicIds = await db.Clinics
               .Select(c => c.ClinicId)
               .ToListAsync();

            foreach (var clinicId in clinicIds)
            {
                WarningRealTime warningRealTime = new()
                {
                    WarningRealTimeTypeId = WarningRealTimeTypeEnum.VersionUpdate,
                    WarningRealTimeTitle = $"New version {version} available!",
                    StartDate = null,
                    EndDate = null,
                    ClinicId = clinicId,
                    IsActive = true
                };

                await db.WarningRealTimes.AddAsync(warningRealTime);
                await db.SaveChangesAsync();
            }
        }

        #endregion

        #region Set IBasicClinicUserTable<T>
        /// <summary>
        /// Stamps clinic, creator id, UTC creation time and creator type on a new row. Code comes
        /// from the caller or, when none is given, from NextCode&lt;T&gt; for that clinic. The
        /// entity is neither added to the context nor saved here.
        /// </summary>
        public async Task<T> Set4C<T>(T basicClinicUserTable, int clinicId, string clinicUserId, int? clinicUserCode = null) where T : BasicClinicUserTable
        {
            basicClinicUserTable.ClinicId = clinicId;
            basicClinicUserTable.CreatedId = clinicUserId;
            basicClinicUserTable.CreatedDate = DateTime.UtcNow;
            basicClinicUserTable.CreatedByType = UserTypeEnum.ClinicUser;

            if (clinicUserCode == null)
            {
                basicClinicUserTable.Code = await NextCode<T>(clinicId);
            }
            else
            {
                basicClinicUserTable.Code = clinicUserCode.Value;
            }

            return basicClinicUserTable;
        }

        /// <summary>
        /// Same stamping as Set4C but ClinicId is left untouched. The entity must already carry its
        /// ClinicId, because NextCode&lt;T&gt; is computed from it.
        /// </summary>
        public async Task<T> Set3C<T>(T basicClinicUserTable, string clinicUserId, int? clinicUserCode = null) where T : BasicClinicUserTable
        {
            basicClinicUserTable.CreatedId = clinicUserId;
            basicClinicUserTable.CreatedDate = DateTime.UtcNow;
            basicClinicUserTable.CreatedByType = UserTypeEnum.ClinicUser;

            if (clinicUserCode == null)
            {
                basicClinicUserTable.Code = await NextCode<T>(basicClinicUserTable.ClinicId);
            }
            else
            {
                basicClinicUserTable.Code = clinicUserCode.Value;
            }

            return basicClinicUserTable;
        }

        #endregion

        #region Set IBasicClinicUserBranchTable<T>

        /// <summary>
        /// Branch-table overload that also sets ClinicBranchId, which may be null; the Code
        /// sequence is still taken per clinic, not per branch.
        /// </summary>
        public async Task<T> Set4C<T>(T basicClinicUserBranchTable, int clinicId, int? clinicBranchId, string clinicUserId, int? clinicUserCode = null) where T : BasicClinicUserBranchTable
        {
            basicClinicUserBranchTable.ClinicId = clinicId;
            basicClinicUserBranchTable.ClinicBranchId = clinicBranchId;
            basicClinicUserBranchTable.CreatedId = clinicUserId;
            basicClinicUserBranchTable.CreatedDate = DateTime.UtcNow;
            basicClinicUserBranchTable.CreatedByType = UserTypeEnum.ClinicUser;

            if (clinicUserCode == null)
            {
                basicClinicUserBranchTable.Code = await NextCode<T>(clinicId);
            }
            else
            {
                basicClinicUserBranchTable.Code = clinicUserCode.Value;
            }

            return basicClinicUserBranchTable;
        }

        #endregion

        #region random by time
        /// <summary>
        /// Static, so it can be called without an instance; returns the default hyphenated
        /// 36-character GUID format.
        /// </summary>
        public static string GenerateGuid()
        {
            return Guid.NewGuid().ToString();
        }
        #endregion

        #region Check

        /// <summary>
        /// Returns true when the user is assigned to the locker and otherwise throws
        /// CustomException. It never returns false, so callers use it as a guard rather than a
        /// test.
        /// </summary>
        public async Task<bool> CheckClinicUserClinicLocker(int clinicLockerId, string clinicUserId)
        {
            ClinicUserClinicLocker clinicUserClinicLocker = await db.ClinicUserClinicLockers
                .FirstOrDefaultAsync(ucb =>
                    ucb.ClinicLockerId == clinicLockerId &&
                    ucb.ClinicUserId == clinicUserId);

            if (clinicUserClinicLocker is null)
                throw new CustomException("you not have access to create or update in this clinic locker");

            return true;
        }

        #endregion
        #region logs

        /// <summary>
        /// Returns current logged seller email from JWT, or a fallback if not available.
        /// </summary>
        public string GetLoggedSellerEmail(string fallbackEmail = "seller@consultancy.example")
        {
            var ctx = httpContextAccessor?.HttpContext;
            // Prefers the standard ClaimTypes.Email claim and falls back to a plain "email" claim.
            var email =
                ctx?.User?.FindFirst(System.Security.Claims.ClaimTypes.Email)?.Value
                ?? ctx?.User?.FindFirst("email")?.Value;

            // Blank or whitespace-only claim values count as missing, so the fallback is returned.
            return string.IsNullOrWhiteSpace(email) ? fallbackEmail : email;
        }

        /// <summary>
        /// Logs an external API call. Resolves ClinicId from JWT claim when needed.
        /// </summary>
        public async Task LogExternalCallAsync(
            int? clinicId,
            string? clinicUserId,
            string method,
            int statusCode,
            object? requestObj,
            object? responseObj,
            string? route = null,
            string? httpMethod = null)
        {
            // Resolve clinicId if not provided
            if (clinicId == null)
            {
                // Only reached when the caller passed no clinic id; a missing or non-numeric
                // ClinicId claim leaves it null.
                var claim = httpContextAccessor?.HttpContext?.User?.FindFirst("ClinicId")?.Value;
                if (int.TryParse(claim, out var parsed))
                    clinicId = parsed;
            }

            // A clinic id that cannot be resolved is logged as 0.
            var effectiveClinicId = clinicId ?? 0;

            // Resolve route/httpMethod when possible
            route ??= httpContextAccessor?.HttpContext?.Request?.Path.Value;
            // Explicit route and HTTP method arguments take priority; the request path and method
            // fill only the ones left null.
            httpMethod ??= httpContextAccessor?.HttpContext?.Request?.Method;

            // Use logged seller email from JWT for SellerEmail
            var sellerEmail = GetLoggedSellerEmail();

            // SellerEmail always comes from GetLoggedSellerEmail with its default fallback, never
            // from a parameter.
            await externalLogService.LogAsync(
                clinicId: effectiveClinicId,
                clinicUserId: clinicUserId,
                method: method,
                statusCode: statusCode,
                requestObj: requestObj,
                responseObj: responseObj,
                sellerEmail: sellerEmail,
                route: route,
                httpMethod: httpMethod
            );
        }

        #endregion
    }
}
