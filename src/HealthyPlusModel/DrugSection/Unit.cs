/*
 * A named counting unit of a clinic, which DrugUnit rows tie to drugs.
 */
using HealthyPlusModel.ClinicSection;

namespace HealthyPlusModel.DrugSection
{
    public class Unit : BasicClinicUserTable
    {
        public int UnitId { get; set; }
        public string Name { get; set; } = "";
        public Clinic Clinic { get; set; } = null!;
    }
}
