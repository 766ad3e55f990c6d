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
        /// <summary>Sold, no session used yet (the same state as New).</summary>
        NotStarted = New,
        /// <summary>Cancelled by a return.</summary>
        Consumed = Finished + 1,
        Expired,
        Completed,
    }
}
