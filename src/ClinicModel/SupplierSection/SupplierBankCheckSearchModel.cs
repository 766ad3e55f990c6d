/*
 * Declares SupplierBankCheckSearchModel in the supplier section with no members.
 */
namespace ClinicModel.SupplierSection
{
    public class SupplierBankCheckSearchModel
    {
    }
}
