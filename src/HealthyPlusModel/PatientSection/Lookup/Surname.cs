/*
 * A lookup row holding one surname, keyed by SurnameId.
 */
namespace HealthyPlusModel.PatientSection.Lookup
{
    public class Surname : BasicClinicUserTable
    {
        public int SurnameId { get; set; }
        public string Name { get; set; } = "";
    }
}
