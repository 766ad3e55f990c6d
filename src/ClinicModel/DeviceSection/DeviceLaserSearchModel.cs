/*
 * Has no members, so an instance carries no filter values.
 */
namespace ClinicModel.DeviceSection
{
    public class DeviceLaserSearchModel
    {
    }
}
