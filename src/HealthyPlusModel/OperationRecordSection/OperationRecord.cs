using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.OperationSection;

namespace HealthyPlusModel.OperationRecordSection
{
    public class OperationRecord : BasicClinicUserTable
    {
        public int OperationRecordId { get; set; }
        public DateTime OperationDate { get; set; }
        public int ClinicBranchId { get; set; }
        public ClinicBranch ClinicBranch { get; set; } = null!;
        public int? OperationId { get; set; }
        public Operation? Operation { get; set; }
        public string? Notes { get; set; }
        public List<OperationRecordConsumable> OperationRecordConsumable { get; set; } = new();
    }
}
