/*
 * Promotional company with id, optional code, name and active flag, mapped both ways.
 */
using HealthyPlusCore.Interface;

namespace ClinicModel.MedicalRepSection
{
    public class PromotionalCompanyViewModel : ICodeInterface
    {
        public int PromotionalCompanyId { get; set; }
        public int? Code { get; set; }
        public string Name { get; set; } = "";
        public bool IsActive { get; set; }
    }
}
