namespace HealthyPlusModel.OperationRecordSection
{
    /// <summary>
    /// A consumable used up by an operation, at its cost; a drug line of the record (which takes
    /// the drug from its store) has one, others are entered by hand with a title.
    /// </summary>
    public class OperationRecordConsumable : BasicClinicUserTable
    {
        public int OperationRecordConsumableId { get; set; }
        public int OperationRecordId { get; set; }
        public string? Title { get; set; }
        public float Price { get; set; }
        public int? OperationRecordDrugId { get; set; }
        public OperationRecordDrug? OperationRecordDrug { get; set; }
    }
}
