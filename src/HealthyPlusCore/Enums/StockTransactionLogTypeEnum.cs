namespace HealthyPlusCore.Enums
{
    /// <summary>
    /// The kind of document a line of the stock movement log comes from.
    /// </summary>
    public enum StockTransactionLogTypeEnum
    {
        StockTransfer = 1,
        Action,
        InputStock,
        PurchaseBill,
        OutputStock,
        TransferFromStock,
        TransferToStock,
        SalesBill,
        SalesReturnBill,
        PurchaseReturnBill,
        TransferFromExternalStock,
        TransferToExternalStock,
    }
}
