namespace HealthyPlusModel.MedicalStaffSection
{
    public class Doctor : BasicClinicUserTable
    {
        public int DoctorId { get; set; }
        public string Name { get; set; } = "";
        public string? NameAr { get; set; }
        public string? NameEn { get; set; }
        public bool IsActive { get; set; }
        public bool AcceptsRepVisits { get; set; }
    }
}
