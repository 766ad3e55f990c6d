namespace HealthyPlusModel.OperationRecordSection
{
    public class OperationRecord : BasicClinicUserTable
    {
        public int OperationRecordId { get; set; }
        public DateTime OperationDate { get; set; }
    }
}
