/*
 * Medical rep with contact, active flag and optional promotional company. PromotionalCompanyName
 * is flattened from the entity's company and is not written back.
 */
using HealthyPlusCore.Interface;

namespace ClinicModel.MedicalRepSection
{
    public class MedicalRepViewModel : ICodeInterface
    {
        public int MedicalRepId { get; set; }
        public int? Code { get; set; }
        public string Name { get; set; } = "";
        public string? Mobile { get; set; }
        public bool IsActive { get; set; }
        public int? PromotionalCompanyId { get; set; }
        public string? PromotionalCompanyName { get; set; }
    }
}
