/*
 * A company that medical reps can be linked to, with a name and an active flag.
 */
namespace HealthyPlusModel.MedicalRepSection
{
    public class PromotionalCompany : BasicClinicUserTable
    {
        public int PromotionalCompanyId { get; set; }
        public string Name { get; set; } = "";
        public bool IsActive { get; set; }
    }
}
