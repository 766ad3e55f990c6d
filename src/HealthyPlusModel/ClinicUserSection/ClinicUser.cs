namespace HealthyPlusModel.ClinicUserSection
{
    public class ClinicUser
    {
        public string ClinicUserId { get; set; } = "";
        public int ClinicId { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
    }
}
