/*
 * Extends the base operation-category service with GetAllChildren, which maps a list of category
 * ids to another list of int ids.
 */
using HealthyPlusCore.Models.OperationSection;
using HealthyPlusModel.OperationSection;

namespace ClinicService.OperationSection;

public interface IOperationCategoryService : IBaseBusinessService<OperationCategory, OperationCategoryViewModel>
{
    Task<List<int>> GetAllChildren(List<int> categoryIds);
}
