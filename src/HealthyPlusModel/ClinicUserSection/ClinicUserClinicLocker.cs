using HealthyPlusModel.ClinicSection;

namespace HealthyPlusModel.ClinicUserSection
{
    /// <summary>
    /// Gives a clinic user access to a clinic locker.
    /// </summary>
    public class ClinicUserClinicLocker
    {
        public int ClinicUserClinicLockerId { get; set; }
        public string ClinicUserId { get; set; } = "";
        public int ClinicLockerId { get; set; }
        public ClinicLocker ClinicLocker { get; set; } = null!;
        public bool IsDeleted { get; set; }
    }
}
