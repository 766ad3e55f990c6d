namespace HealthyPlusModel.OperationRecordSection
{
    /// <summary>
    /// A row of the SP_OperationRecordStatistics* stored procedures: one group (operation category, doctor
    /// or operation) with its totals.
    /// </summary>
    public class SP_OperationRecordStatistics : SP_OperationRecordStatisticsLegacy
    {
        public double TotalTransfer { get; set; }
    }
}
