/*
 * Rep search filters; each nullable field is optional, and Skip and Take page the result.
 */
namespace ClinicModel.MedicalRepSection
{
    public class MedicalRepSearchModel
    {
        public string? Name { get; set; }
        public string? Mobile { get; set; }
        public int? PromotionalCompanyId { get; set; }
        public bool? IsActive { get; set; }
        public int Skip { get; set; }
        public int Take { get; set; }
    }
}
