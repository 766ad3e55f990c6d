using HealthyPlusModel.OperationSection;

namespace HealthyPlusModel.OperationRecordSection
{
    public class OperationRecord : BasicClinicUserTable
    {
        public int OperationRecordId { get; set; }
        public DateTime OperationDate { get; set; }
        public int? OperationId { get; set; }
        public Operation? Operation { get; set; }
        public int Count { get; set; }
        /// <summary>The price of one; the daily receipt replaces it in memory by the line total.</summary>
        public float Cost { get; set; }
    }
}
