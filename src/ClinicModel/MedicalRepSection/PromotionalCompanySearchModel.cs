/*
 * Promotional company search by name and optional active flag, paged with Skip and Take.
 */
namespace ClinicModel.MedicalRepSection
{
    public class PromotionalCompanySearchModel
    {
        public string? Name { get; set; }
        public bool? IsActive { get; set; }
        public int Skip { get; set; }
        public int Take { get; set; }
    }
}
