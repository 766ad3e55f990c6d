namespace HealthyPlusModel.PatientSection
{
    public class Patient : BasicClinicUserTable
    {
        public int PatientId { get; set; }
        public string FullName { get; set; } = "";
        public string? Mobile { get; set; }
    }
}
