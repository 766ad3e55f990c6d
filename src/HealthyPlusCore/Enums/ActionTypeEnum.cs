namespace HealthyPlusCore.Enums
{
    /// <summary>
    /// What was done to a record a notification is about.
    /// </summary>
    public enum ActionTypeEnum
    {
        Create = 1,
        Update,
    }
}
