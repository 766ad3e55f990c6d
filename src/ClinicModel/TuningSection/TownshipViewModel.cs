/*
 * Township lookup row placed under a town by TownId, with optional NameAr and NameEn strings.
 */
namespace ClinicModel.TuningSection
{
    public class TownshipViewModel
    {
        public int TownshipId { get; set; }
        public int TownId { get; set; }
        public string? NameAr { get; set; }
        public string? NameEn { get; set; }
    }
}
