namespace HealthyPlusCore.Enums.Table
{
    /// <summary>
    /// How far a patient has used up a bundle's sessions.
    /// </summary>
    public enum PatientBundleStatusEnum
    {
        New = 0,
        PartialFinishedAndStillRemain,
        Finished,
    }
}
