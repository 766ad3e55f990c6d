namespace HealthyPlusModel.OperationSection
{
    public class Operation : BasicClinicUserTable
    {
        public int OperationId { get; set; }
        public string Name { get; set; } = "";
    }
}
