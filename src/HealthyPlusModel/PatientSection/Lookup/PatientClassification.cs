/*
 * A lookup row naming a patient classification, which Patient.PatientClassificationId can point
 * to.
 */
namespace HealthyPlusModel.PatientSection.Lookup
{
    public class PatientClassification : BasicClinicUserTable
    {
        public int PatientClassificationId { get; set; }
        public string Name { get; set; } = "";
    }
}
