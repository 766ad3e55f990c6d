/*
 * Holds one patient file entry: a nullable id and code and the id of the patient it belongs to.
 */
using HealthyPlusCore.Interface;

namespace ClinicModel.PatientSection
{
    public class PatientFileViewModel : ICodeInterface
    {
        public int? PatientFileId { get; set; }
        public int? Code { get; set; }
        public int PatientId { get; set; }
    }
}
