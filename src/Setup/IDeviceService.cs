using HealthyPlusCore.Models.DeviceSection;
using HealthyPlusModel.DeviceSection;

namespace ClinicService.Setup
{
    /// <summary>
    /// The clinic's devices: list, add, edit, delete.
    /// </summary>
    public interface IDeviceService : IBaseBusinessService<Device, DeviceViewModel>
    {
    }
}
