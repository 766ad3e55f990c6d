/*
 * Holds a nurse, with a required name and an optional mobile, telephone, email and gender id.
 */
namespace HealthyPlusModel.MedicalStaffSection
{
    public class Nurse : BasicClinicUserTable
    {
        public int NurseId { get; set; }
        public string Name { get; set; } = "";
        public string? Mobile { get; set; }
        public string? Telephone { get; set; }
        public string? Email { get; set; }
        public int? GenderId { get; set; }
    }
}
