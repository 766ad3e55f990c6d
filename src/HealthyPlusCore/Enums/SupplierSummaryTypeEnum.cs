namespace HealthyPlusCore.Enums
{
    /// <summary>
    /// Which suppliers the balances summary lists: all, those the clinic owes (negative balance)
    /// or those it has paid in advance (positive balance).
    /// </summary>
    public enum SupplierSummaryTypeEnum
    {
        Balance = 0,
        OverDue,
        Advance,
    }
}
