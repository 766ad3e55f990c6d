/*
 * One unit of a drug in the price list: order, optional conversion factor, cost and selling price.
 */
namespace ClinicModel.DrugPriceSection
{
    public class DrugPriceUnitViewModel
    {
        public int DrugUnitId { get; set; }
        public int UnitId { get; set; }
        public string UnitName { get; set; } = "";
        public int Order { get; set; }
        public float? ConversionFactor { get; set; }
        public float Cost { get; set; }
        public float SellingPrice { get; set; }
    }
}
