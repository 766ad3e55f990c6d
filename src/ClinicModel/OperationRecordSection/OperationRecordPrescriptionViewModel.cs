namespace ClinicModel.OperationRecordSection
{
    /// <summary>
    /// PaperSize is "A4" or "A5"; a ClinicBranchId of 0 takes the record's branch.
    /// </summary>
    public class OperationRecordPrescriptionViewModel
    {
        public int? OperationRecordPrescriptionId { get; set; }
        public int OperationRecordId { get; set; }
        public int ClinicBranchId { get; set; }
        public DateTime PrescriptionDateTime { get; set; }
        public string? Notes { get; set; }
        public string? PaperSize { get; set; }
        public List<OperationRecordPrescriptionItemViewModel>? Items { get; set; }
    }
}
