namespace HealthyPlusCore.Enums
{
    /// <summary>
    /// Whether a patient's money transaction pays money in or refunds it.
    /// </summary>
    public enum TransactionType
    {
        Payment = 1,
        Refund,
    }
}
