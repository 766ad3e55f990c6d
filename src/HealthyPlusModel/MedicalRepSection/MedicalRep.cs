/*
 * Holds a medical representative: name, optional mobile, an active flag and an optional
 * promotional company.
 */
namespace HealthyPlusModel.MedicalRepSection
{
    public class MedicalRep : BasicClinicUserTable
    {
        public int MedicalRepId { get; set; }
        public string Name { get; set; } = "";
        public string? Mobile { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// Left null when the rep belongs to no company.
        /// </summary>
        public int? PromotionalCompanyId { get; set; }
        public PromotionalCompany? PromotionalCompany { get; set; }
    }
}
