namespace HealthyPlusModel.OperationSection
{
    /// <summary>
    /// A procedure or service the clinic offers, with the drugs it consumes and the branches that
    /// offer it.
    /// </summary>
    public class Operation : BasicClinicUserTable
    {
        public int OperationId { get; set; }
        public string Name { get; set; } = "";
        public int? OperationCategoryId { get; set; }
        public OperationCategory? OperationCategory { get; set; }
        public int? OperationTypeId { get; set; }
        public float Cost { get; set; }
        public bool IsActive { get; set; }
        public bool IsLock { get; set; }
        public bool RelatedToTime { get; set; }
        public bool ShowToPatient { get; set; }
        public string? Color { get; set; }
        public string? BookingInstructions { get; set; }
        public ICollection<OperationDrug> OperationDrug { get; set; } = new List<OperationDrug>();
        public ICollection<ClinicBranchOperation> ClinicBranchOperation { get; set; } = new List<ClinicBranchOperation>();
    }
}
