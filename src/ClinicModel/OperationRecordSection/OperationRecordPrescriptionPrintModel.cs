/*
 * Carries what a printed prescription shows: the clinic header with its logo, the date, patient,
 * doctor and operation, notes, and the medicine lines.
 */
namespace ClinicModel.OperationRecordSection
{
    /// <summary>
    /// A prescription as printed; PaperSize "A5" prints on A5, anything else on A4.
    /// </summary>
    public class OperationRecordPrescriptionPrintModel
    {
        public string? PaperSize { get; set; }
        public string? ClinicName { get; set; }
        public string? ClinicLogoBase64 { get; set; }
        public DateTime PrescriptionDateTime { get; set; }
        /// <summary>
        /// Patient, doctor and operation names start as empty strings, not null.
        /// </summary>
        public string PatientName { get; set; } = "";
        public string? PatientCode { get; set; }
        public string? PatientMobile { get; set; }
        public string DoctorName { get; set; } = "";
        public string OperationName { get; set; } = "";
        public string? Notes { get; set; }
        /// <summary>
        /// Starts as an empty list, so a prescription with no medicine lines still has an Items
        /// list.
        /// </summary>
        public List<OperationRecordPrescriptionItemViewModel> Items { get; set; } = new();
    }
}
