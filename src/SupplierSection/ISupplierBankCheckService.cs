using ClinicModel.SupplierSection;
using HealthyPlusCore.Models;
using HealthyPlusModel.SupplierSection;

namespace ClinicService.SupplierSection;

public interface ISupplierBankCheckService : IBaseBusinessService<SupplierBankCheck, SupplierBankCheckViewModel>
{
    /// <summary>
    /// جستجوی چک‌های بانکی تامین‌کننده
    /// </summary>
    Task<SearchResponseViewModel> Search(SupplierBankCheckSearchModel model, int clinicId, string clinicUserId);
    
    /// <summary>
    /// وصول چک و کسر از مانده تامین‌کننده
    /// </summary>
    Task<bool> Collect(int id, int clinicId, string clinicUserId);
}
