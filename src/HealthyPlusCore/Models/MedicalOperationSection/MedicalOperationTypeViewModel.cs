/*
 * Carries the id of one medical operation type with its Arabic and English names.
 */
namespace HealthyPlusCore.Models.MedicalOperationSection
{
    public class MedicalOperationTypeViewModel
    {
        public int MedicalOperationTypeId { get; set; }
        public string? NameAr { get; set; }
        public string? NameEn { get; set; }
    }
}
