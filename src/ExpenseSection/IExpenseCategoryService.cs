/*
 * Declares expense category CRUD plus expanding category ids to their children.
 */
using ClinicModel.ClinicUserSection;
using ClinicModel.ExpenseSection;
using HealthyPlusCore.Enums.Table;
using HealthyPlusModel.ExpenseSection;

namespace ClinicService.ExpenseSection
{
    public interface IExpenseCategoryService : IBaseBusinessService<ExpenseCategory, ExpenseCategoryViewModel>
    {
        /// <summary>
        /// Takes no clinic id, only the list of ids.
        /// </summary>
        Task<List<int>> GetAllChildren(List<int> categoryIds);
    }
}
