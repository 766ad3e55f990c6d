/*
 * A named clinic device; DeviceLaser rows point to it through DeviceId.
 */
namespace HealthyPlusModel.DeviceSection
{
    public class Device : BasicClinicUserTable
    {
        public int DeviceId { get; set; }
        public string Name { get; set; } = "";
        /// <summary>A <c>DeviceTypeEnum</c> value.</summary>
        public int DeviceTypeId { get; set; }
    }
}
