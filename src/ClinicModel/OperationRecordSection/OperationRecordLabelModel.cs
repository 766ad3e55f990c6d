/*
 * Holds the fields printed on an operation record label. The date is already text, while Cost and
 * TotalPaid are decimals.
 */
namespace ClinicModel.OperationRecordSection
{
    /// <summary>
    /// What the operation record's label prints.
    /// </summary>
    public class OperationRecordLabelModel
    {
        public string ClinicName { get; set; } = "";
        public string? ClinicPhone { get; set; }
        /// <summary>
        /// The logo travels as Base64 text rather than as bytes, and it may be null.
        /// </summary>
        public string? ClinicLogoBase64 { get; set; }
        public string PatientName { get; set; } = "";
        public string OperationName { get; set; } = "";
        public string OperationDate { get; set; } = "";
        public string DoctorName { get; set; } = "";
        public decimal Cost { get; set; }
        public decimal TotalPaid { get; set; }
    }
}
