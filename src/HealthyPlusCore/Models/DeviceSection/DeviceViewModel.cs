/*
 * Carries a device's id, name and device type, and implements ICodeInterface through its nullable
 * Code.
 */
using HealthyPlusCore.Interface;

namespace HealthyPlusCore.Models.DeviceSection
{
    public class DeviceViewModel : ICodeInterface
    {
        public int DeviceId { get; set; }
        public int? Code { get; set; }
        public string Name { get; set; } = "";
        public int DeviceTypeId { get; set; }
    }
}
