namespace HealthyPlusModel.ClinicUserSection
{
    /// <summary>
    /// A person who signs in to a clinic; the password is kept only as a salted hash.
    /// </summary>
    public class ClinicUser
    {
        public string Id { get; set; } = "";
        public int ClinicId { get; set; }
        public string? Code { get; set; }
        public string Name { get; set; } = "";
        public string UserName { get; set; } = "";
        public string? PasswordHash { get; set; }
        public string? PhoneNumber { get; set; }
        public string? Photo { get; set; }
        /// <summary>When set, the user works only with this doctor's records.</summary>
        public int? RestrictedDoctorId { get; set; }
        /// <summary>The user's own settings, as JSON.</summary>
        public string? ConfigJson { get; set; }
    }
}
