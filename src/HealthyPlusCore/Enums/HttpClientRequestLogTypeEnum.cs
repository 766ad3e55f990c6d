namespace HealthyPlusCore.Enums
{
    /// <summary>
    /// The outside services called over HTTP; each names its HttpClient (see CreateClient).
    /// </summary>
    public enum HttpClientRequestLogTypeEnum
    {
        SMMControl = 1,
    }
}
