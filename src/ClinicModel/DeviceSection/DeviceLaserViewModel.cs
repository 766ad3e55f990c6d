/*
 * Holds only the laser record's id and its optional code.
 */
namespace ClinicModel.DeviceSection
{
    public class DeviceLaserViewModel
    {
        public int DeviceLaserId { get; set; }
        public int? Code { get; set; }
    }
}
