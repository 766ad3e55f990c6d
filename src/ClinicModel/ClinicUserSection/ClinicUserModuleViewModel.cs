namespace ClinicModel.ClinicUserSection
{
    /// <summary>
    /// One entry of a clinic user's menu.
    /// </summary>
    public class ClinicUserModuleViewModel
    {
        public int ModuleId { get; set; }
        public string Name { get; set; } = "";
        public string? Url { get; set; }
    }
}
