/*
 * SupplierSearchModel is declared here as a supplier-section class without members.
 */
namespace ClinicModel.SupplierSection
{
    public class SupplierSearchModel
    {
    }
}
