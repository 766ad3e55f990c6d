/*
 * Unit lookup row, mapped both ways, with a nullable id and code and a name that defaults to
 * empty.
 */
using HealthyPlusCore.Interface;

namespace ClinicModel.DrugSection
{
    public class UnitViewModel : ICodeInterface
    {
        public int? UnitId { get; set; }
        public int? Code { get; set; }
        public string Name { get; set; } = "";
    }
}
