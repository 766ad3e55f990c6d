namespace HealthyPlusCore.Enums
{
    /// <summary>
    /// Which period the profit and loss report is compared with.
    /// </summary>
    public enum ProfitLossComparisonTypeEnum
    {
        None,
        PreviousPeriod,
        PreviousYear,
        CustomRange,
    }
}
