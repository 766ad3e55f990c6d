/*
 * Supplier record implementing ICodeInterface, holding only a nullable SupplierId and Code.
 */
using HealthyPlusCore.Interface;

namespace ClinicModel.SupplierSection
{
    public class SupplierViewModel : ICodeInterface
    {
        public int? SupplierId { get; set; }
        public int? Code { get; set; }
    }
}
