using HealthyPlusCore.Enums.Table;

namespace HealthyPlusModel.ClinicUserSection
{
    /// <summary>
    /// The edit window of a clinic user on one part: records dated more than AllowedDays before
    /// today can no longer be edited. A part with no row has no window.
    /// </summary>
    public class ClinicUserEditPermission
    {
        public int ClinicUserEditPermissionId { get; set; }
        public string ClinicUserId { get; set; } = "";
        public int ClinicId { get; set; }
        public PartTypeEnum PartType { get; set; }
        public int AllowedDays { get; set; }
    }
}
