/*
 * Blood type lookup entry with an id and Arabic and English names.
 */
namespace HealthyPlusModel.TuningSection
{
    public class BloodType
    {
        public int BloodTypeId { get; set; }
        public string? NameAr { get; set; }
        public string? NameEn { get; set; }
    }
}
