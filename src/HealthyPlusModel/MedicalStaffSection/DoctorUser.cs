namespace HealthyPlusModel.MedicalStaffSection
{
    /// <summary>
    /// A doctor's login in a clinic; Id is the user id records are created under.
    /// </summary>
    public class DoctorUser
    {
        public string Id { get; set; } = "";
        public int ClinicId { get; set; }
        public int DoctorId { get; set; }
        public bool IsDeleted { get; set; }
    }
}
