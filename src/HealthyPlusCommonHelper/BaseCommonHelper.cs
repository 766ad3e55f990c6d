using Chronicle.Services;
using HealthyPlusCore.Enums;
using HealthyPlusCore.Interface;
using HealthyPlusCore.Models.ClinicSection.ClinicConfig;
using HealthyPlusModel;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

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
        /// The hour the clinic's business day starts (its General config), 0 (midnight) when unset.
        /// </summary>
        public async Task<int> GetClinicDayStartHour(int clinicId)
        {
            var json = await db.ClinicConfigs
                .Where(c => c.ClinicId == clinicId && c.ConfigId == ClinicConfigTypeEnum.General)
                .Select(c => c.ConfigJson)
                .FirstOrDefaultAsync();
            return string.IsNullOrEmpty(json) ? 0 : JsonSerializer.Deserialize<GeneralConfig>(json)?.ClinicDayStartHour ?? 0;
        }
    }
}
