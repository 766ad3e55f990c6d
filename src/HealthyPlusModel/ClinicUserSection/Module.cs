namespace HealthyPlusModel.ClinicUserSection
{
    /// <summary>
    /// A screen of the application, shown as one entry of the menu.
    /// </summary>
    public class Module
    {
        public int ModuleId { get; set; }
        public string Name { get; set; } = "";
        public string? Url { get; set; }
    }
}
