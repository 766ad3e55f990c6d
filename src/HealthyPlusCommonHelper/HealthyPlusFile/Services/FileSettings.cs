namespace HealthyPlusCommonHelper.HealthyPlusFile.Services
{
    /// <summary>
    /// Where exports are written; the host sets it with <c>services.Configure&lt;FileSettings&gt;(...)</c>.
    /// </summary>
    public class FileSettings
    {
        public string ReportFolder { get; set; } = Path.Combine(Path.GetTempPath(), "clinic-reports");
    }
}
