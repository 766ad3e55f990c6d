/*
 * A drug category with its code and an optional parent category id.
 */
using HealthyPlusCore.Interface;

namespace ClinicModel.DrugSection
{
    public class DrugCategoryViewModel : ICodeInterface
    {
        public int? DrugCategoryId { get; set; }
        public int? Code { get; set; }
        public string Name { get; set; } = "";
        public int? ParentId { get; set; }
    }
}
