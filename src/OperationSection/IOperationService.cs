using HealthyPlusCore.Models;
using HealthyPlusCore.Models.OperationSection;
using HealthyPlusModel.OperationSection;

namespace ClinicService.OperationSection;

public interface IOperationService : IBaseBusinessService<Operation, OperationViewModel>
{
    /// <summary>
    /// includeIds is a string, not a list, so callers must pass ids in whatever text form the
    /// implementation parses.
    /// </summary>
    Task<object> SearchByTerm(string term, string includeIds, int clinicId, string clinicUserId);
    Task<SearchResponseViewModel> Search(OperationSearchModel model, int clinicId, string clinicUserId);
    /// <summary>
    /// Lock removal is scoped by clinic and user, like every other write here.
    /// </summary>
    Task<bool> RemoveLock(int id, int clinicId, string clinicUserId);
    
    // دریافت دستورات آماده‌ه‌سازی یک عملیات خاص
    Task<string?> GetBookingInstructions(int id, int clinicId, string clinicUserId);
    
    // دریافت جزئیات یک عملیات خاص برای فرم ویرایش
    Task<object?> GetById(int id, int clinicId, string clinicUserId);
    
    // ویرایش عملیات
    Task<object?> Edit(OperationViewModel model, int clinicId, string clinicUserId);
    
    // ایجاد عملیات جدید
    Task<object?> Insert(OperationViewModel model, int clinicId, string clinicUserId);
}
