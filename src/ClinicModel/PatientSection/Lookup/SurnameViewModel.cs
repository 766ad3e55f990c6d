/*
 * Holds one surname lookup entry: a nullable id and code and a non-null name.
 */
using HealthyPlusCore.Interface;

namespace ClinicModel.PatientSection.Lookup
{
    public class SurnameViewModel : ICodeInterface
    {
        public int? SurnameId { get; set; }
        public int? Code { get; set; }
        public string Name { get; set; } = "";
    }
}
