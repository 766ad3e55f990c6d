namespace HealthyPlusCommonHelper.PatientSection
{
    public interface IPatientCommonHelper
    {
        /// <summary>
        /// A random password of length letters and digits, for a login handed out once.
        /// </summary>
        string GenerateTempPassword(int length);
    }
}
