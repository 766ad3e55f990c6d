/*
 * Links a doctor to one speciality, which is stored as a bare integer with no navigation.
 */
namespace HealthyPlusModel.MedicalStaffSection
{
    public class DoctorMedicalSpeciality
    {
        public int DoctorMedicalSpecialityId { get; set; }
        public int DoctorId { get; set; }
        public Doctor? Doctor { get; set; }
        public int MedicalSpeciality { get; set; }
    }
}
