/*
 * Holds one row of the inactive patients report: the patient's id, code, name and contacts, a
 * nullable last procedure date, and total cost and total paid.
 */
namespace ClinicModel.PatientSection
{
    /// <summary>
    /// A row of the inactive patients report.
    /// </summary>
    public class InactivePatientReportViewModel
    {
        public int PatientId { get; set; }
        public int Code { get; set; }
        public string? FullName { get; set; }
        public string? Mobile { get; set; }
        public string? Mobile2 { get; set; }
        public string? Email { get; set; }
        public DateTime? LastProcedureDate { get; set; }
        public float TotalCost { get; set; }
        public float TotalPaid { get; set; }
    }
}
