namespace HealthyPlusCore.Enums
{
    /// <summary>
    /// What a patient summary shows: the sessions (treatments) one by one, or the account overview.
    /// </summary>
    public enum PatientSummaryTypeEnum
    {
        Session = 1,
        Account,
    }
}
