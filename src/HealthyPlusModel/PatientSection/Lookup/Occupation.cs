/*
 * A lookup row naming an occupation, keyed by OccupationId.
 */
namespace HealthyPlusModel.PatientSection.Lookup
{
    public class Occupation : BasicClinicUserTable
    {
        public int OccupationId { get; set; }
        public string Name { get; set; } = "";
    }
}
