namespace HealthyPlusModel.OperationSection
{
    public class Operation
    {
        public int OperationId { get; set; }
        public string Name { get; set; } = "";
    }
}
