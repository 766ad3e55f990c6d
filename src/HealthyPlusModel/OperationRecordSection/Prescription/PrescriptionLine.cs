using HealthyPlusModel.MedicineSection;

namespace HealthyPlusModel.OperationRecordSection.Prescription
{
    /// <summary>
    /// One medicine line: a reference medicine, a drug of the clinic's list or a name typed in,
    /// with how it is taken.
    /// </summary>
    public abstract class PrescriptionLine : BasicClinicUserTable
    {
        public int? MedicineId { get; set; }
        public Medicine? Medicine { get; set; }
        public int? MedicineDoseId { get; set; }
        public MedicineDose? MedicineDose { get; set; }
        public int? PrescriptionDrugId { get; set; }
        public PrescriptionDrug? PrescriptionDrug { get; set; }
        public string? CustomDrugName { get; set; }
        public string? Dose { get; set; }
        public string? Frequency { get; set; }
        public string? Duration { get; set; }
        public string? Timing { get; set; }
        public string? Route { get; set; }
        public string? Instructions { get; set; }
        public string? Quantity { get; set; }
    }
}
