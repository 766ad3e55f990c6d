namespace HealthyPlusModel.ClinicSection
{
    public class ClinicBranch
    {
        public int ClinicBranchId { get; set; }
        public int ClinicId { get; set; }
        public int Code { get; set; }
        public string Name { get; set; } = "";
        public bool IsMain { get; set; }
        /// <summary>Offset of the branch's local time from UTC as TimeSpan text, e.g. "02:00" or "-05:00".</summary>
        public string UtcOffset { get; set; } = "";
        public bool IsDeleted { get; set; }
    }
}
