using HealthyPlusModel.OperationSection;

namespace HealthyPlusModel.MedicalStaffSection
{
    /// <summary>
    /// A doctor's share of treatment records, in percent; a rule with no doctor, operation or
    /// category applies to all of them.
    /// </summary>
    public class DoctorOperationRatio : BasicClinicUserTable
    {
        public int DoctorOperationRatioId { get; set; }
        public int? DoctorId { get; set; }
        public Doctor? Doctor { get; set; }
        public int? OperationId { get; set; }
        public Operation? Operation { get; set; }
        public int? OperationCategoryId { get; set; }
        public OperationCategory? OperationCategory { get; set; }
        public float DoctorRatio { get; set; }
        public float CenterRatio { get; set; }
        public bool IgnoreConsumables { get; set; }
    }
}
