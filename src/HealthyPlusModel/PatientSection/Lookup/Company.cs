/*
 * A lookup row naming a company, keyed by CompanyId.
 */
namespace HealthyPlusModel.PatientSection.Lookup
{
    public class Company : BasicClinicUserTable
    {
        public int CompanyId { get; set; }
        public string Name { get; set; } = "";
    }
}
