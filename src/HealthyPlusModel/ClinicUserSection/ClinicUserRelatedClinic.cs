namespace HealthyPlusModel.ClinicUserSection
{
    /// <summary>
    /// Gives a clinic user access to another (sister) clinic.
    /// </summary>
    public class ClinicUserRelatedClinic
    {
        public int ClinicUserRelatedClinicId { get; set; }
        public string ClinicUserId { get; set; } = "";
        public int ClinicId { get; set; }
        public bool IsDeleted { get; set; }
        public DateTime? DeletedDate { get; set; }
    }
}
