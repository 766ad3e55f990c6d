namespace HealthyPlusCore.Enums
{
    /// <summary>
    /// Which scheduled send a ManagementReportLog row records.
    /// </summary>
    public enum ManagementReportTypeEnum
    {
        BookingConfirmMessages = 1,
        DoneWithoutOperation,
    }
}
