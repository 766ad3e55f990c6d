/*
 * Contract for promotional companies on the base business service, adding a search and an untyped
 * GetAll, both scoped by clinic and clinic user.
 */
using ClinicModel.MedicalRepSection;
using HealthyPlusModel.MedicalRepSection;
using HealthyPlusCore.Models;
using System.Threading.Tasks;

namespace ClinicService.MedicalRepSection
{
    public interface IPromotionalCompanyService : IBaseBusinessService<PromotionalCompany, PromotionalCompanyViewModel>
    {
        Task<SearchResponseViewModel> Search(PromotionalCompanySearchModel model, int clinicId, string clinicUserId);
        Task<object> GetAll(int clinicId, string clinicUserId);
    }
}
