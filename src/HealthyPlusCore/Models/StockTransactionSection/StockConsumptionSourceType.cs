namespace HealthyPlusCore.Models.StockTransactionSection
{
    /// <summary>
    /// Where a drug of the stock consumption report was used.
    /// </summary>
    public enum StockConsumptionSourceType
    {
        OperationRecord = 1,
        SalesBill,
    }
}
