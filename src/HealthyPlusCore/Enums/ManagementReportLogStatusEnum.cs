namespace HealthyPlusCore.Enums
{
    /// <summary>
    /// How a scheduled send went: something sent, nothing to send, or every send failed.
    /// </summary>
    public enum ManagementReportLogStatusEnum
    {
        Success = 1,
        Skipped,
        Failure,
    }
}
