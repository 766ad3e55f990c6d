/*
 * One unit of a drug as edited; Cost and SellingPrice are nullable decimals here, while the price
 * list models use float.
 */
namespace ClinicModel.DrugSection
{
    public class DrugUnitViewModel
    {
        public int? DrugUnitId { get; set; }
        public int? Code { get; set; }
        public int UnitId { get; set; }
        public int Order { get; set; }
        public float? ConversionFactor { get; set; }
        public decimal? Cost { get; set; }
        public decimal? SellingPrice { get; set; }
    }
}
