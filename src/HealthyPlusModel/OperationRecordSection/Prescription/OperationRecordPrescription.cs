/*
 * Holds the prescription of a treatment record: its branch, date and time, notes, the paper size
 * for printing, and its medicine lines.
 */
namespace HealthyPlusModel.OperationRecordSection.Prescription
{
    /// <summary>
    /// The prescription written on a treatment record (one a record).
    /// </summary>
    public class OperationRecordPrescription : BasicClinicUserTable
    {
        public int OperationRecordPrescriptionId { get; set; }
        public int ClinicBranchId { get; set; }
        public int OperationRecordId { get; set; }
        public OperationRecord OperationRecord { get; set; } = null!;
        public DateTime PrescriptionDateTime { get; set; }
        public string? Notes { get; set; }
        /// <summary>
        /// Defaults to "A4" when no size is given.
        /// </summary>
        public string PaperSize { get; set; } = "A4";
        /// <summary>
        /// Starts as an empty list, so a new prescription never has null Items.
        /// </summary>
        public List<OperationRecordPrescriptionItem> Items { get; set; } = new();
    }
}
