namespace HealthyPlusCore.Models.ClinicSection.ClinicConfig
{
    /// <summary>
    /// The clinic's treatment record settings (the JSON of its OperationRecords ClinicConfig row).
    /// </summary>
    public class OperationRecordConfig
    {
        /// <summary>Whether a receipt covers all the patient's records of that day rather than one.</summary>
        public bool PrintUserDailyReceipts { get; set; }
    }
}
