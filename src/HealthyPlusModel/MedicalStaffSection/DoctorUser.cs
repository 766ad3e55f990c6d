namespace HealthyPlusModel.MedicalStaffSection
{
    /// <summary>
    /// A doctor's login in a clinic; Id is the user id records are created under. A removed login
    /// is only marked deleted.
    /// </summary>
    public class DoctorUser
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public int ClinicId { get; set; }
        public int DoctorId { get; set; }
        public bool IsDeleted { get; set; }
        public DateTime? DeletedDate { get; set; }
        public string? UserName { get; set; }
        public string? NormalizedUserName { get; set; }
        public string? Email { get; set; }
        public string? NormalizedEmail { get; set; }
        public bool EmailConfirmed { get; set; }
        public bool PhoneNumberConfirmed { get; set; }
        public string? PasswordHash { get; set; }
        public DateTime RegisterDate { get; set; }
        public string CreatedId { get; set; } = "";
        public DateTime CreatedDate { get; set; }
        public string? ModifiedId { get; set; }
        public DateTime? ModifiedDate { get; set; }
        public bool EnableDoctorToShowPatientNumber { get; set; }
    }
}
