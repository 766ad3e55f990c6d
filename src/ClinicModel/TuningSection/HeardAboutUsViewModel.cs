/*
 * HeardAboutUs lookup row: an integer id and optional NameAr and NameEn strings.
 */
namespace ClinicModel.TuningSection
{
    public class HeardAboutUsViewModel
    {
        public int HeardAboutUsId { get; set; }
        public string? NameAr { get; set; }
        public string? NameEn { get; set; }
    }
}
