namespace ClinicModel.OperationRecordSection
{
    /// <summary>
    /// One medicine line of a prescription; the name comes from the reference medicine, the
    /// clinic's prescription drug or free text, in that order.
    /// </summary>
    public class OperationRecordPrescriptionItemViewModel
    {
        public int? OperationRecordPrescriptionItemId { get; set; }
        public int? Code { get; set; }
        public int? MedicineId { get; set; }
        public string? MedicineName { get; set; }
        public int? MedicineDoseId { get; set; }
        public string? MedicineDoseName { get; set; }
        public int? PrescriptionDrugId { get; set; }
        public string? PrescriptionDrugName { get; set; }
        public string? CustomDrugName { get; set; }
        public string? Dose { get; set; }
        public string? Frequency { get; set; }
        public string? Route { get; set; }
        public string? Duration { get; set; }
        public string? Timing { get; set; }
        public string? Instructions { get; set; }
        public string? Quantity { get; set; }
    }
}
