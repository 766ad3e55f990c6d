/*
 * Town lookup entry, placed under a State by StateId, with Arabic and English names.
 */
namespace HealthyPlusModel.TuningSection
{
    public class Town
    {
        public int TownId { get; set; }
        public int StateId { get; set; }
        public string? NameAr { get; set; }
        public string? NameEn { get; set; }
    }
}
