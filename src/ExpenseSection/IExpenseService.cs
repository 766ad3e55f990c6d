/*
 * Declares expense CRUD for a clinic plus model search and a report export.
 */
using ClinicModel.ExpenseSection;
using HealthyPlusCore.Models;
using HealthyPlusModel.ExpenseSection;

namespace ClinicService.ExpenseSection
{
    public interface IExpenseService : IBaseBusinessService<Expense, ExpenseViewModel>
    {
        Task<SearchResponseViewModel> Search(ExpenseSearchModel model, int clinicId, string clinicUserId);
        /// <summary>
        /// The lang argument is passed to the export, which returns a string.
        /// </summary>
        Task<string> ExportExpenseReport(ExpenseSearchModel model, int clinicId, string clinicUserId, string lang);
    }
}
