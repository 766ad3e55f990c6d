using HealthyPlusModel.OperationSection;

namespace HealthyPlusModel.MedicalStaffSection
{
    /// <summary>
    /// How many minutes a doctor (or, with no doctor, any doctor) takes for an operation or the
    /// operations of a category.
    /// </summary>
    public class DoctorOperationTime : BasicClinicUserTable
    {
        public int DoctorOperationTimeId { get; set; }
        public int? DoctorId { get; set; }
        public Doctor? Doctor { get; set; }
        public int? OperationId { get; set; }
        public Operation? Operation { get; set; }
        public int? OperationCategoryId { get; set; }
        public OperationCategory? OperationCategory { get; set; }
        public int TimePerMinute { get; set; }
    }
}
