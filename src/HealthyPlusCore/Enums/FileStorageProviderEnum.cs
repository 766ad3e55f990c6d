namespace HealthyPlusCore.Enums
{
    /// <summary>
    /// Where an uploaded file is kept.
    /// </summary>
    public enum FileStorageProviderEnum
    {
        Local = 1,
    }
}
