namespace HealthyPlusModel.DrugSection
{
    /// <summary>
    /// One unit a drug is counted in; Order runs from the largest unit down, and ConversionFactor
    /// is how many of the next unit one of this holds (none on the smallest).
    /// </summary>
    public class DrugUnit : BasicClinicUserTable
    {
        public int DrugUnitId { get; set; }
        public int DrugId { get; set; }
        public Drug Drug { get; set; } = null!;
        public int UnitId { get; set; }
        public Unit Unit { get; set; } = null!;
        public int Order { get; set; }
        public float? ConversionFactor { get; set; }
        public decimal? Cost { get; set; }
        public decimal? SellingPrice { get; set; }
    }
}
