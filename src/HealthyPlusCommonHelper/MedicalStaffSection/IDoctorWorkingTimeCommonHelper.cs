namespace HealthyPlusCommonHelper.MedicalStaffSection
{
    /// <summary>
    /// Doctor working-time helper that BookingService holds; it calls no member of it yet.
    /// </summary>
    public interface IDoctorWorkingTimeCommonHelper
    {
    }
}
