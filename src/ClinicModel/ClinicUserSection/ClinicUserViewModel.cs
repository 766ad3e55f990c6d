namespace ClinicModel.ClinicUserSection
{
    /// <summary>
    /// The clinic user's profile, as the sign-in result carries it.
    /// </summary>
    public class ClinicUserViewModel
    {
        public string Id { get; set; } = "";
        public int ClinicId { get; set; }
        public string? Code { get; set; }
        public string Name { get; set; } = "";
        public string? Photo { get; set; }
        public int? RestrictedDoctorId { get; set; }
    }
}
