/*
 * Filters the medical operation search by type, name and patient and pages it with Skip and Take;
 * Take has no default here, so it starts at 0.
 */
namespace HealthyPlusCore.Models.MedicalOperationSection
{
    public class MedicalOperationSearchModel
    {
        /// <summary>A <c>MedicalOperationTypeEnum</c> value; all types when empty.</summary>
        public int? Type { get; set; }
        public string? Name { get; set; }
        public int? PatientId { get; set; }
        public int Skip { get; set; }
        public int Take { get; set; }
    }
}
