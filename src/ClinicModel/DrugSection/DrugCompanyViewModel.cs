/*
 * A drug company's id, code and name, which starts as an empty string.
 */
using HealthyPlusCore.Interface;

namespace ClinicModel.DrugSection
{
    public class DrugCompanyViewModel : ICodeInterface
    {
        public int? DrugCompanyId { get; set; }
        public int? Code { get; set; }
        public string Name { get; set; } = "";
    }
}
