/*
 * Town lookup row placed under a state by StateId, with NameAr and NameEn.
 */
namespace ClinicModel.TuningSection
{
    public class TownViewModel
    {
        public int TownId { get; set; }
        public int StateId { get; set; }
        public string? NameAr { get; set; }
        public string? NameEn { get; set; }
    }
}
