/*
 * Holds one occupation lookup entry: a nullable id and code and a non-null name.
 */
using HealthyPlusCore.Interface;

namespace ClinicModel.PatientSection.Lookup
{
    public class OccupationViewModel : ICodeInterface
    {
        public int? OccupationId { get; set; }
        public int? Code { get; set; }
        public string Name { get; set; } = "";
    }
}
