/*
 * Contract for turning one Supplier into a result typed only as object.
 */
using HealthyPlusModel.SupplierSection;

namespace ClinicService.SupplierSection.Helper
{
    public interface ISupplierHelper
    {
        object SelectSupplier(Supplier supplier);
    }
}
