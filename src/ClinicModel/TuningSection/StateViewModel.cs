/*
 * State lookup row that belongs to a country through CountryId, with optional NameAr and NameEn.
 */
namespace ClinicModel.TuningSection
{
    public class StateViewModel
    {
        public int StateId { get; set; }
        public int CountryId { get; set; }
        public string? NameAr { get; set; }
        public string? NameEn { get; set; }
    }
}
