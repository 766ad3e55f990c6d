/*
 * A drug category of a clinic; categories nest through ParentId, and HealthyPlusContext maps
 * Children to the categories whose ParentId is this one's id.
 */
using HealthyPlusModel.ClinicSection;

namespace HealthyPlusModel.DrugSection
{
    public class DrugCategory : BasicClinicUserTable
    {
        public int DrugCategoryId { get; set; }
        public string Name { get; set; } = "";
        public int? ParentId { get; set; }
        public ICollection<DrugCategory> Children { get; set; } = new List<DrugCategory>();
        public Clinic Clinic { get; set; } = null!;
    }
}
