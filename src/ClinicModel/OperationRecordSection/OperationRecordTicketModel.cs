/*
 * Holds the text printed on an operation record ticket: the clinic name with an optional Base64
 * logo, and the patient, doctor, operation and a date already formatted as text.
 */
namespace ClinicModel.OperationRecordSection
{
    /// <summary>
    /// What the operation record's ticket prints.
    /// </summary>
    public class OperationRecordTicketModel
    {
        public string ClinicName { get; set; } = "";
        public string? ClinicLogoBase64 { get; set; }
        public string PatientName { get; set; } = "";
        public string DoctorName { get; set; } = "";
        public string OperationName { get; set; } = "";
        public string OperationDate { get; set; } = "";
    }
}
