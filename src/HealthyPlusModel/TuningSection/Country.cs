/*
 * Country lookup entry with an id and Arabic and English names.
 */
namespace HealthyPlusModel.TuningSection
{
    public class Country
    {
        public int CountryId { get; set; }
        public string? NameAr { get; set; }
        public string? NameEn { get; set; }
    }
}
