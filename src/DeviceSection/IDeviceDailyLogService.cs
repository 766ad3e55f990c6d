/*
 * Declares the device daily log contract. It extends per-clinic CRUD with a dashboard, search, day
 * detail, opening and closing meter readings, attachments, variance resolution and a count of
 * pending issues. Opening readings are keyed by device and date, while later steps work on the log
 * id that results.
 */
using ClinicModel.ClinicUserSection;
using ClinicModel.DeviceSection;
using HealthyPlusCore.Enums.Table;
using HealthyPlusModel.DeviceSection;

namespace ClinicService.DeviceSection
{
    public interface IDeviceDailyLogService : IBaseBusinessService<DeviceDailyLog, DeviceDailyLogViewModel>
    {
        Task<object> GetDashboard(DeviceDailyLogDashboardModel model, int clinicId, string clinicUserId);
        Task<object> Search(DeviceDailyLogSearchModel model, int clinicId, string clinicUserId);
        Task<object> GetDayDetail(int deviceDailyLogId, int clinicId, string clinicUserId);
        /// <summary>
        /// Looks up the log by device and date and creates it when none exists, as the name states.
        /// </summary>
        Task<DeviceDailyLog> GetOrCreateLog(int deviceId, DateTime logDate, int clinicId, string clinicUserId);
        /// <summary>
        /// Readings are long values; isLate and isInferred mark how the opening reading was taken,
        /// and notes may be null.
        /// </summary>
        Task<DeviceDailyLog> InsertOpeningReading(int deviceId, DateTime logDate, long reading, bool isLate, bool isInferred, string? notes, int clinicId, string clinicUserId);
        /// <summary>
        /// Keyed by the log id rather than device and date, so it acts on a log that already
        /// exists.
        /// </summary>
        Task<DeviceDailyLog> InsertClosingReading(int deviceDailyLogId, long reading, string? notes, int clinicId, string clinicUserId);
        /// <summary>
        /// The reading type ties the file to opening or closing; path and backupPath may be null,
        /// and a storage provider is recorded with them.
        /// </summary>
        Task<DeviceDailyLogAttachment> AddAttachment(int deviceDailyLogId, DeviceDailyLogReadingTypeEnum readingType, string? path, string? backupPath, HealthyPlusCore.Enums.FileStorageProviderEnum provider, string name, long fileSize, int clinicId, string clinicUserId);
        Task<DeviceDailyLogAttachment> GetAttachmentById(int id, int clinicId, string clinicUserId);
        Task<DeviceDailyLog> ResolveVariance(ResolveVarianceModel model, int clinicId, string clinicUserId);
        /// <summary>
        /// Takes only a clinic id, with no user id.
        /// </summary>
        Task<int> GetPendingIssuesCount(int clinicId); /// جميع سجلات عدادات اشعة الليزر التي فيها مشكلة ولم يتم حلها
    }
}
