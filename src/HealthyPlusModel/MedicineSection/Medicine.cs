namespace HealthyPlusModel.MedicineSection
{
    /// <summary>
    /// A medicine of the shared reference list (not owned by a clinic).
    /// </summary>
    public class Medicine
    {
        public int MedicineId { get; set; }
        public string? Key { get; set; }
        public string Title { get; set; } = "";
        public string TradeName { get; set; } = "";
        public string ScientificName { get; set; } = "";
        public decimal? Price { get; set; }
        public string? Image { get; set; }
        public string? Description { get; set; }
    }
}
