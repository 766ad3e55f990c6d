namespace HealthyPlusCore.Enums
{
    /// <summary>
    /// The period of each point of the profit and loss trend.
    /// </summary>
    public enum ProfitLossGroupByEnum
    {
        None,
        Day,
        Month,
        Year,
    }
}
