/*
 * Carries the header of a medical operation: an optional id and code, the patient, the type, date,
 * name and notes; each page model embeds one as MedicalOperation.
 */
namespace HealthyPlusCore.Models.MedicalOperationSection
{
    public class MedicalOperationViewModel
    {
        public int? MedicalOperationId { get; set; }
        public int? Code { get; set; }
        public int PatientId { get; set; }
        public int MedicalOperationTypeId { get; set; }
        public DateTime OperationDate { get; set; }
        public string Name { get; set; } = "";
        public string? Notes { get; set; }
    }
}
