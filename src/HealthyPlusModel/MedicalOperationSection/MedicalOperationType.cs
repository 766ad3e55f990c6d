/*
 * Lookup row naming a medical operation type in Arabic and English.
 */
namespace HealthyPlusModel.MedicalOperationSection
{
    public class MedicalOperationType
    {
        public int MedicalOperationTypeId { get; set; }
        public string? NameAr { get; set; }
        public string? NameEn { get; set; }
    }
}
