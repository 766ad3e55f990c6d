namespace HealthyPlusModel.ClinicUserSection
{
    /// <summary>
    /// Puts a module on a clinic user's menu in one clinic.
    /// </summary>
    public class ClinicUserModule
    {
        public int ClinicUserModuleId { get; set; }
        public string ClinicUserId { get; set; } = "";
        public int ClinicId { get; set; }
        public int ModuleId { get; set; }
        public Module Module { get; set; } = null!;
    }
}
