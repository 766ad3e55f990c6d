namespace HealthyPlusCore.Enums
{
    /// <summary>
    /// Where a transfer stands with the receiving side.
    /// </summary>
    public enum TransferStatusEnum
    {
        Pinding = 1,
        Approved,
        Rejected,
    }
}
