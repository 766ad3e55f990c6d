namespace HealthyPlusModel.OperationRecordSection.Prescription
{
    /// <summary>
    /// A named set of medicine lines a prescription can start from; removed by clearing IsActive.
    /// </summary>
    public class PrescriptionTemplate : BasicClinicUserTable
    {
        public int PrescriptionTemplateId { get; set; }
        public string Name { get; set; } = "";
        public string? Notes { get; set; }
        public bool IsActive { get; set; }
        public List<PrescriptionTemplateItem> Items { get; set; } = new();
    }
}
