namespace HealthyPlusCommonHelper.MedicalStaffSection
{
    /// <summary>
    /// The doctors' working times, for the services that book them; no member is called yet.
    /// </summary>
    public interface IDoctorWorkingTimeCommonHelper
    {
    }
}
