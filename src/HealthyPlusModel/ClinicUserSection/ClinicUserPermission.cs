using HealthyPlusCore.Enums.Table;

namespace HealthyPlusModel.ClinicUserSection
{
    /// <summary>
    /// Allows a clinic user one permission type on one part of the application, in one clinic.
    /// </summary>
    public class ClinicUserPermission
    {
        public int ClinicUserPermissionId { get; set; }
        public string ClinicUserId { get; set; } = "";
        public int ClinicId { get; set; }
        public PartTypeEnum PartType { get; set; }
        public PermissionTypeEnum PermissionType { get; set; }
    }
}
