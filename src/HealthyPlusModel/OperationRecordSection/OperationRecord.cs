using HealthyPlusModel.OperationSection;

namespace HealthyPlusModel.OperationRecordSection
{
    public class OperationRecord : BasicClinicUserTable
    {
        public int OperationRecordId { get; set; }
        public DateTime OperationDate { get; set; }
        public int PatientId { get; set; }
        public int OperationId { get; set; }
        public decimal? FinalTotal { get; set; }

        public Operation Operation { get; set; } = null!;
    }
}
