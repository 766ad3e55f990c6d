/*
 * Marital status lookup row with an integer id and optional NameAr and NameEn.
 */
namespace ClinicModel.TuningSection
{
    public class MaritalStatusViewModel
    {
        public int MaritalStatusId { get; set; }
        public string? NameAr { get; set; }
        public string? NameEn { get; set; }
    }
}
