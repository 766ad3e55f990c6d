/*
 * A supplier company with only an id and a name; Supplier rows refer to it.
 */
namespace HealthyPlusModel.SupplierSection
{
    public class SupplierCompany : BasicClinicUserTable
    {
        public int SupplierCompanyId { get; set; }
        public string? Name { get; set; }
    }
}
