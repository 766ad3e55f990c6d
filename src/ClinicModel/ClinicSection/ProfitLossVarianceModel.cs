/*
 * Compares one line or total between the main and comparison periods; IsTotal marks a total row.
 */
namespace ClinicModel.ClinicSection
{
    public class ProfitLossVarianceModel
    {
        public string Key { get; set; } = "";
        public string Title { get; set; } = "";
        public float PrimaryAmount { get; set; }
        public float ComparisonAmount { get; set; }
        public float Difference { get; set; }
        public float ChangePercent { get; set; }
        public bool IsTotal { get; set; }
    }
}
