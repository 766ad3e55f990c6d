/*
 * Supplier bank check record implementing ICodeInterface, with only an id and Code.
 */
using HealthyPlusCore.Interface;

namespace ClinicModel.SupplierSection
{
    public class SupplierBankCheckViewModel : ICodeInterface
    {
        public int? SupplierBankCheckId { get; set; }
        public int? Code { get; set; }
    }
}
