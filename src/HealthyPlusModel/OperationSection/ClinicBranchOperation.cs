namespace HealthyPlusModel.OperationSection
{
    /// <summary>
    /// A branch that offers an operation.
    /// </summary>
    public class ClinicBranchOperation
    {
        public int ClinicBranchOperationId { get; set; }
        public int OperationId { get; set; }
        public Operation Operation { get; set; } = null!;
        public int ClinicBranchId { get; set; }
    }
}
