using System.Text.Json;
using Chronicle.ExceptionManagement;
using Chronicle.Services;
using HealthyPlusCore.Enums;
using HealthyPlusCore.Interface;
using HealthyPlusCore.Models.ClinicSection.ClinicConfig;
using HealthyPlusModel;
using HealthyPlusModel.Interface;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace HealthyPlusCommonHelper
{
    /// <summary>
    /// Shared base of the services and helpers: the clinic database, error logging and per-clinic
    /// codes.
    /// </summary>
    public class BaseCommonHelper : IBaseCommonHelper
    {
        protected readonly IExternalApiLoggingService _externalLogService;
        protected readonly IErrorLoggingService _errorLogger;
        protected readonly IHttpContextAccessor _httpContextAccessor;

        public BaseCommonHelper(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor)
        {
            this.db = db;
            _externalLogService = externalLogService;
            _errorLogger = errorLogger;
            _httpContextAccessor = httpContextAccessor;
        }

        public HealthyPlusContext db { get; }

        /// <summary>
        /// Logs the exception with what the failed call was working on.
        /// </summary>
        public Task LogError(Exception ex, object? context)
        {
            return _errorLogger.LogErrorAsync(ex, context);
        }

        /// <summary>
        /// The next code of TEntity in the clinic: its highest code plus one, or 1 for the first row.
        /// </summary>
        public async Task<int> NextCode<TEntity>(int clinicId) where TEntity : class, IClinicInterface
        {
            var current = await db.Set<TEntity>()
                .Where(x => x.ClinicId == clinicId)
                .MaxAsync(x => (int?)x.Code);
            return (current ?? 0) + 1;
        }

        /// <summary>
        /// The clinic's settings block of configType read as T, or a new T when it has none.
        /// </summary>
        public async Task<T> ClinicConfig<T>(int clinicId, ClinicConfigTypeEnum configType) where T : new()
        {
            var configEntry = await db.ClinicConfigs.FirstOrDefaultAsync(c =>
                c.ClinicId == clinicId && c.ConfigId == configType);

            if (configEntry != null && !string.IsNullOrEmpty(configEntry.ConfigJson))
            {
                return JsonSerializer.Deserialize<T>(configEntry.ConfigJson) ?? new T();
            }

            return new T();
        }

        /// <summary>
        /// ClinicConfig for callers that are not async.
        /// </summary>
        public T ClinicConfigSync<T>(int clinicId, ClinicConfigTypeEnum configType) where T : new()
        {
            return ClinicConfig<T>(clinicId, configType).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Throws unless the clinic's Booking settings allow custom packages (bundles made under
        /// another bundle).
        /// </summary>
        public async Task AssertBookCustomPackageEnabledAsync(int clinicId, string clinicUserId)
        {
            var config = await ClinicConfig<BookingConfig>(clinicId, ClinicConfigTypeEnum.Booking);
            if (!config.EnableBookCustomPackage)
            {
                throw new CustomException("Custom packages are not enabled for this clinic");
            }
        }

        /// <summary>
        /// The hour the clinic's business day starts (its General config), 0 (midnight) when unset.
        /// </summary>
        public async Task<int> GetClinicDayStartHour(int clinicId)
        {
            return (await ClinicConfig<GeneralConfig>(clinicId, ClinicConfigTypeEnum.General)).ClinicDayStartHour;
        }

        /// <summary>
        /// A name as it is stored and searched: trimmed, single-spaced, lower case, Arabic
        /// diacritics and tatweel dropped and the letter variants folded (أ إ آ to ا, ة to ه, ى to ي).
        /// </summary>
        public static string SearchName(string? name)
        {
            var value = Regex.Replace(name ?? "", "[\u064B-\u0652\u0640]", "");
            value = Regex.Replace(value, "[\u0623\u0625\u0622]", "\u0627").Replace('\u0629', '\u0647').Replace('\u0649', '\u064A');
            return Regex.Replace(value.Trim(), "\\s+", " ").ToLowerInvariant();
        }

        /// <summary>
        /// The credentials of the clinic's first active WhatsApp sender, or null when it has none.
        /// </summary>
        public async Task<MessagingCredentialsConfig?> ClinicSenderCredentials(int clinicId)
        {
            return await db.ClinicSmmSenders.Where(s => s.ClinicId == clinicId && s.IsActive).OrderBy(s => s.ClinicSmmSenderId)
                .Select(s => new MessagingCredentialsConfig { SMMControlInstanceId = s.InstanceId, SMMControlAccessToken = s.AccessToken })
                .FirstOrDefaultAsync();
        }

        /// <summary>
        /// GetClinicDayStartHour for callers that are not async.
        /// </summary>
        public int GetClinicDayStartHourSync(int clinicId)
        {
            return GetClinicDayStartHour(clinicId).GetAwaiter().GetResult();
        }

        /// <summary>
        /// The static form of <see cref="BaseCommonHelperExtensions.ToBusinessDayRange"/>.
        /// </summary>
        public static (DateTime? From, DateTime? To) ToBusinessDayRange(DateTime? from, DateTime? to, int dayStartHour)
        {
            return BaseCommonHelperExtensions.ToBusinessDayRange(from, to, dayStartHour);
        }

        /// <summary>
        /// The static form of <see cref="BaseCommonHelperExtensions.Set2M"/>.
        /// </summary>
        public static T Set2M<T>(T row, string clinicUserId) where T : IUserOperationInterface
        {
            return BaseCommonHelperExtensions.Set2M(row, clinicUserId);
        }
    }
}
