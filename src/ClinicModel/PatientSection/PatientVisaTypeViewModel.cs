/*
 * Patient visa type record implementing ICodeInterface; Name starts as an empty string rather than
 * null.
 */
using HealthyPlusCore.Interface;

namespace ClinicModel.PatientSection
{
    public class PatientVisaTypeViewModel : ICodeInterface
    {
        public int? PatientVisaTypeId { get; set; }
        public int? Code { get; set; }
        public string Name { get; set; } = "";
    }
}
