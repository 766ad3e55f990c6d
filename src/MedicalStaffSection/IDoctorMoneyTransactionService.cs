/*
 * Contract for doctor money transactions on the base business service, adding a search and a
 * statistics call that both take the same search model.
 */
using ClinicModel.MedicalStaffSection;
using HealthyPlusCore.Models;
using HealthyPlusModel.MedicalStaffSection;
using System.Threading.Tasks;

namespace ClinicService.MedicalStaffSection
{
    public interface IDoctorMoneyTransactionService : IBaseBusinessService<DoctorMoneyTransaction, DoctorMoneyTransactionViewModel>
    {
        Task<SearchResponseViewModel> Search(DoctorMoneyTransactionSearchModel model, int clinicId, string clinicUserId);
        Task<object> Statistics(DoctorMoneyTransactionSearchModel model, int clinicId, string clinicUserId);
    }
}
