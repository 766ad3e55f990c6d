/*
 * Supplier company record implementing ICodeInterface: a nullable id and Code plus an optional
 * Name.
 */
using HealthyPlusCore.Interface;

namespace ClinicModel.SupplierSection
{
    public class SupplierCompanyViewModel : ICodeInterface
    {
        public int? SupplierCompanyId { get; set; }
        public int? Code { get; set; }
        public string? Name { get; set; }
    }
}
