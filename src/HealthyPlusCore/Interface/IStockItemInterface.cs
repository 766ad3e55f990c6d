namespace HealthyPlusCore.Interface
{
    /// <summary>
    /// A line that moves Count of one drug, in one of its units, in or out of a store.
    /// </summary>
    public interface IStockItemInterface
    {
        int DrugId { get; set; }
        int DrugUnitId { get; set; }
        float Count { get; set; }
        DateTime? ExpirationDate { get; set; }
    }
}
