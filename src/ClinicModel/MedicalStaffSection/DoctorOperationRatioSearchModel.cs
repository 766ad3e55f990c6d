/*
 * Filters for a doctor's fee ratios by doctor, operation or operation category, paged with Skip
 * and Take.
 */
namespace ClinicModel.MedicalStaffSection
{
    public class DoctorOperationRatioSearchModel
    {
        public int? DoctorId { get; set; }
        public int? OperationId { get; set; }
        public int? OperationCategoryId { get; set; }
        public int Skip { get; set; }
        public int Take { get; set; }
    }
}
