namespace HealthyPlusCore.Enums
{
    /// <summary>
    /// Which JSON settings block of a clinic a ClinicConfig row holds.
    /// </summary>
    public enum ClinicConfigTypeEnum
    {
        General = 1,
        Patient,
        Booking,
        Doctor,
        Loyalty,
        Marketing,
        OperationRecords,
        OperationRecordFeedback,
        StockTransaction,
        ThirdPartyAPIs,
    }
}
