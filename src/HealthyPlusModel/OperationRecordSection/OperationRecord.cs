using HealthyPlusModel.OperationSection;
using HealthyPlusModel.PatientSection;
using HealthyPlusModel.ClinicSection;

namespace HealthyPlusModel.OperationRecordSection
{
    public class OperationRecord : BasicClinicUserTable
    {
        public int OperationRecordId { get; set; }
        public DateTime OperationDate { get; set; }
        public int PatientId { get; set; }
        public int DoctorId { get; set; }
        public int OperationId { get; set; }
        public decimal? FinalTotal { get; set; }

        public Operation Operation { get; set; } = null!;
        public Patient Patient { get; set; } = null!;
        public int Count { get; set; }
        /// <summary>The price of one; the daily receipt replaces it in memory by the line total.</summary>
        public float Cost { get; set; }
        public int ClinicBranchId { get; set; }
        public ClinicBranch ClinicBranch { get; set; } = null!;
        public string? Notes { get; set; }
        public List<OperationRecordConsumable> OperationRecordConsumable { get; set; } = new();
        /// <summary>The company the treatment was charged to when it was recorded.</summary>
        public int? CompanyId { get; set; }
        public bool IsPaid { get; set; }
        public List<OperationRecordReceipt> OperationRecordReceipt { get; set; } = new();
    }
}
