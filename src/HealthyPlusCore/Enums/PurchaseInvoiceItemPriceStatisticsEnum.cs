namespace HealthyPlusCore.Enums
{
    /// <summary>
    /// Which figure of a drug's past purchase prices is asked for.
    /// </summary>
    public enum PurchaseInvoiceItemPriceStatisticsEnum
    {
        Minmum = 1,
        Avarage,
        Maximum,
    }
}
