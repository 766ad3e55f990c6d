namespace HealthyPlusModel.MedicalOperationSection
{
    /// <summary>
    /// A clinical procedure sheet of a patient; its details stand in the follow-up table of its
    /// type (laser, cosmetic procedure).
    /// </summary>
    public class MedicalOperation : BasicClinicUserTable
    {
        public int MedicalOperationId { get; set; }
        public int PatientId { get; set; }
        /// <summary>A <c>MedicalOperationTypeEnum</c> value.</summary>
        public int MedicalOperationTypeId { get; set; }
        public DateTime OperationDate { get; set; }
        public string Name { get; set; } = "";
        public string? Notes { get; set; }
    }
}
