/*
 * Lookup entry with an id and Arabic and English names.
 */
namespace HealthyPlusModel.TuningSection
{
    public class HeardAboutUs
    {
        public int HeardAboutUsId { get; set; }
        public string? NameAr { get; set; }
        public string? NameEn { get; set; }
    }
}
