/*
 * Township lookup entry under a Town by TownId, the lowest level of the Country, State, Town
 * chain.
 */
namespace HealthyPlusModel.TuningSection
{
    public class Township
    {
        public int TownshipId { get; set; }
        public int TownId { get; set; }
        public string? NameAr { get; set; }
        public string? NameEn { get; set; }
    }
}
