/*
 * Holds one patient classification lookup entry: a nullable id and code and a non-null name.
 */
using HealthyPlusCore.Interface;

namespace ClinicModel.PatientSection.Lookup
{
    public class PatientClassificationViewModel : ICodeInterface
    {
        public int? PatientClassificationId { get; set; }
        public int? Code { get; set; }
        public string Name { get; set; } = "";
    }
}
