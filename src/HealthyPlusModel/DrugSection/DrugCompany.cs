/*
 * A drug maker of a clinic, which Drug refers to through its optional DrugCompanyId.
 */
using HealthyPlusModel.ClinicSection;

namespace HealthyPlusModel.DrugSection
{
    public class DrugCompany : BasicClinicUserTable
    {
        public int DrugCompanyId { get; set; }
        public string Name { get; set; } = "";
        public Clinic Clinic { get; set; } = null!;
    }
}
