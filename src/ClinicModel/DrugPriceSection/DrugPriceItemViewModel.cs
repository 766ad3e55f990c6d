/*
 * One drug in the price list: category, name, active and lock flags, and one price row per unit.
 */
namespace ClinicModel.DrugPriceSection
{
    public class DrugPriceItemViewModel
    {
        public int DrugId { get; set; }
        public int? DrugCategoryId { get; set; }
        public string DrugCategoryName { get; set; } = "";
        public string DrugName { get; set; } = "";
        public bool IsActive { get; set; }
        public bool IsLock { get; set; }
        public List<DrugPriceUnitViewModel> Units { get; set; } = new();
    }
}
