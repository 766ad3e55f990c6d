/*
 * Country lookup row: an integer CountryId plus optional NameAr and NameEn strings.
 */
namespace ClinicModel.TuningSection
{
    public class CountryViewModel
    {
        public int CountryId { get; set; }
        public string? NameAr { get; set; }
        public string? NameEn { get; set; }
    }
}
