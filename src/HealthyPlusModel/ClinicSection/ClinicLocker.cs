namespace HealthyPlusModel.ClinicSection
{
    /// <summary>
    /// A cash locker (till) of one clinic branch.
    /// </summary>
    public class ClinicLocker
    {
        public int ClinicLockerId { get; set; }
        public int ClinicId { get; set; }
        public int Code { get; set; }
        public string Name { get; set; } = "";
        public int ClinicBranchId { get; set; }
    }
}
