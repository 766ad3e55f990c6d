namespace HealthyPlusCore.Enums
{
    /// <summary>
    /// The channel a message is posted through.
    /// </summary>
    public enum HealthyPlusPostTypeEnum
    {
        WhatsApp = 1,
        SmartClinic,
    }
}
