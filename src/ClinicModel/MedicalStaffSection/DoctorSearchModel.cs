/*
 * Doctor search filters. Every nullable field is optional, MedicalSpeciality is a single id,
 * HasLogin filters on whether the doctor has a login, and Skip and Take page the result.
 */
namespace ClinicModel.MedicalStaffSection
{
    public class DoctorSearchModel
    {
        public string? DoctorName { get; set; }
        public string? Mobile { get; set; }
        public string? Telephone { get; set; }
        public string? Email { get; set; }
        public int? GenderId { get; set; }
        public int? Code { get; set; }
        public int? MedicalSpeciality { get; set; }
        public bool? IsActive { get; set; }
        public bool? HasLogin { get; set; }
        public int Skip { get; set; }
        public int Take { get; set; }
    }
}
