namespace HealthyPlusCore.Enums
{
    /// <summary>
    /// Whether a booking's patient has a full patient file.
    /// </summary>
    public enum PatientTypeEnum
    {
        WithCompleteProfile = 1,
    }
}
