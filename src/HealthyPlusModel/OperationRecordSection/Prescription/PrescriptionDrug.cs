namespace HealthyPlusModel.OperationRecordSection.Prescription
{
    /// <summary>
    /// A drug on the clinic's own prescription list.
    /// </summary>
    public class PrescriptionDrug : BasicClinicUserTable
    {
        public int PrescriptionDrugId { get; set; }
        public string NameAr { get; set; } = "";
        public string? NameEn { get; set; }
        public string? Form { get; set; }
        public string? Strength { get; set; }
        public bool IsActive { get; set; }
        public string? Notes { get; set; }
    }
}
