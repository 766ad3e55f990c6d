/*
 * State lookup entry, placed under a Country by CountryId, with Arabic and English names.
 */
namespace HealthyPlusModel.TuningSection
{
    public class State
    {
        public int StateId { get; set; }
        public int CountryId { get; set; }
        public string? NameAr { get; set; }
        public string? NameEn { get; set; }
    }
}
