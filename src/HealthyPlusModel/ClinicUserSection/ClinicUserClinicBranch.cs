using HealthyPlusModel.ClinicSection;

namespace HealthyPlusModel.ClinicUserSection
{
    /// <summary>
    /// Gives a clinic user access to a clinic branch; a link marked IsDeleted no longer counts.
    /// </summary>
    public class ClinicUserClinicBranch
    {
        public int ClinicUserClinicBranchId { get; set; }
        public string ClinicUserId { get; set; } = "";
        public int ClinicBranchId { get; set; }
        public ClinicBranch ClinicBranch { get; set; } = null!;
        public bool IsDeleted { get; set; }
    }
}
