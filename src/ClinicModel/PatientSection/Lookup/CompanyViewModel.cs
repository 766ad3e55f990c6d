/*
 * Holds one company lookup entry: a nullable id and code and a non-null name.
 */
using HealthyPlusCore.Interface;

namespace ClinicModel.PatientSection.Lookup
{
    public class CompanyViewModel : ICodeInterface
    {
        public int? CompanyId { get; set; }
        public int? Code { get; set; }
        public string Name { get; set; } = "";
    }
}
