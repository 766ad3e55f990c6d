/*
 * Adds no members to IBaseBusinessService for SupplierCompany and SupplierCompanyViewModel.
 */
using ClinicModel.SupplierSection;
using HealthyPlusModel.SupplierSection;

namespace ClinicService.SupplierSection;

public interface ISupplierCompanyService : IBaseBusinessService<SupplierCompany, SupplierCompanyViewModel>
{
}
