/*
 * Marital status lookup entry with an id and Arabic and English names.
 */
namespace HealthyPlusModel.TuningSection
{
    public class MaritalStatus
    {
        public int MaritalStatusId { get; set; }
        public string? NameAr { get; set; }
        public string? NameEn { get; set; }
    }
}
