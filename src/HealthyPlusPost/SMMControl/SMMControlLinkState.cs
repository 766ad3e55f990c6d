namespace HealthyPlusPost.SMMControl
{
    /// <summary>
    /// Link state of an SMM Control instance; Unknown when the provider rejected the request.
    /// </summary>
    public enum SMMControlLinkState
    {
        Unknown,
        Disconnected,
        WaitingForQr,
        Connected,
    }
}
