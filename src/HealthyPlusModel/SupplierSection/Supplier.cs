/*
 * A supplier contact: name, email, mobile and position. The nullable SupplierCompanyId optionally
 * ties the contact to a SupplierCompany.
 */
namespace HealthyPlusModel.SupplierSection
{
    public class Supplier : BasicClinicUserTable
    {
        public int SupplierId { get; set; }
        public string? Name { get; set; }
        public string? Email { get; set; }
        public string? Mobile { get; set; }
        public string? Position { get; set; }
        public int? SupplierCompanyId { get; set; }
        public SupplierCompany? SupplierCompany { get; set; }
    }
}
