/*
 * Declares the laser device contract: per-clinic CRUD plus search, statistics and a report export,
 * all driven by one search model.
 */
using ClinicModel.ClinicUserSection;
using ClinicModel.DeviceSection;
using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Models;
using HealthyPlusModel.DeviceSection;

namespace ClinicService.DeviceSection
{
    public interface IDeviceLaserService : IBaseBusinessService<DeviceLaser, DeviceLaserViewModel>
    {
        Task<SearchResponseViewModel> Search(DeviceLaserSearchModel model, int clinicId, string clinicUserId);
        Task<object> GetStatistics(DeviceLaserSearchModel model, int clinicId, string clinicUserId);
        /// <summary>
        /// The lang argument is passed to the export, which returns a string.
        /// </summary>
        Task<string> ExportDeviceLaserReport(DeviceLaserSearchModel model, int clinicId, string clinicUserId, string lang);
    }
}
