using HealthyPlusModel.OperationSection;
using HealthyPlusModel.PatientSection;

namespace HealthyPlusModel.OperationRecordSection
{
    public class OperationRecord : BasicClinicUserTable
    {
        public int OperationRecordId { get; set; }
        public DateTime OperationDate { get; set; }
        public int? PatientId { get; set; }
        public Patient? Patient { get; set; }
        public int? OperationId { get; set; }
        public Operation? Operation { get; set; }
    }
}
