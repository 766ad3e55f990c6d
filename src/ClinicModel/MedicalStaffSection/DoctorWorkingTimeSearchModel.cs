/*
 * Doctor working-time search by optional doctor, paged with Skip and Take.
 */
namespace ClinicModel.MedicalStaffSection
{
    public class DoctorWorkingTimeSearchModel
    {
        public int? DoctorId { get; set; }
        public int Skip { get; set; }
        public int Take { get; set; }
    }
}
