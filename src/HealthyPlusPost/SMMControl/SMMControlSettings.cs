namespace HealthyPlusPost.SMMControl
{
    /// <summary>
    /// Where the SMM Control WhatsApp API is; the host sets it with
    /// <c>services.Configure&lt;SMMControlSettings&gt;(s => s.BaseUrl = "...")</c>.
    /// </summary>
    public class SMMControlSettings
    {
        public string? BaseUrl { get; set; }
    }
}
