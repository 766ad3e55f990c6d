/*
 * An empty class that implements IDoctorWorkingTimeCommonHelper and adds no behaviour.
 */
namespace HealthyPlusCommonHelper.MedicalStaffSection
{
    public class DoctorWorkingTimeCommonHelper : IDoctorWorkingTimeCommonHelper
    {
    }
}
