/*
 * Keeps expense categories a tree by refusing an edit that would make a category the parent of
 * itself or of one of its descendants. Descendants are found by walking the Children relation, one
 * database query per category reached. The public list overload sends each id to the private
 * single-id walk and joins the results. Any failure during Edit is logged and returned as null.
 */
using ClinicModel.ExpenseSection;
using HealthyPlusModel;
using HealthyPlusModel.ExpenseSection;
using Microsoft.EntityFrameworkCore;
using AutoMapper;
using HealthyPlusCommonHelper;
using Chronicle.Services;
using Microsoft.AspNetCore.Http; 

namespace ClinicService.ExpenseSection;

public class ExpenseCategoryService(HealthyPlusContext db,IExternalApiLoggingService externalLogService, IMapper mapper,IErrorLoggingService errorLogger,IHttpContextAccessor httpContextAccessor) : BaseBusinessService<ExpenseCategory, ExpenseCategoryViewModel> (db, externalLogService, mapper,errorLogger,httpContextAccessor), IExpenseCategoryService
{

    public override async Task<ExpenseCategoryViewModel?> Edit(ExpenseCategoryViewModel model, int clinicId, string clinicUserId)
    {
        try
        {
            var data = await FoundValidation(model, clinicId);
            if (data == null) return null;
            if (model.ParentId != null)
            {
                // Holds descendants at every depth, not only direct children; for A → B → C,
                // editing A yields [B, C].
                var childrens = await GetAllChildren(data.ExpenseCategoryId);
                // A parent equal to the category itself is not in its own descendant list, so it
                // is compared separately.
                if (childrens.Contains(model.ParentId.Value) || model.ParentId.Value == data.ExpenseCategoryId)
                {
                    // Caught by the handler below, so the caller receives null rather than this
                    // exception.
                    throw new Exception("A father cannot be one of the children.");
                }
            }

            return await base.Edit(model, clinicId, clinicUserId);
        }
        catch (Exception ex)
        {
            await LogError(ex, model);
            return null;
        }
    }
    /// <summary>
    /// Results are concatenated without removing duplicates, so an id that is also a descendant of
    /// another listed id can appear more than once. An empty list gives an empty result, and an id
    /// that does not exist throws from the private overload.
    /// </summary>
    public async Task<List<int>> GetAllChildren(List<int> categoryIds)
    {
        var childerns = new List<int>();
        foreach(var item in categoryIds)
        {
            childerns.AddRange(await GetAllChildren(item));
        }
        return childerns;
    }
    private async Task<List<int>> GetAllChildren(int id)
    {
        var childerns = new List<int>();
        // Loads one category with its direct children; an unknown id throws, and the exception
        // passes up to the caller.
        var data = await db.ExpenseCategories.Include(s => s.Children)
            .FirstOrDefaultAsync(dc => dc.ExpenseCategoryId == id)
            ?? throw new Exception("object not found");
        childerns.AddRange(data.Children.Select(s => s.ExpenseCategoryId).ToList());
        // Loops over a copy because the same list is appended to inside the loop. With children
        // [B, D] of A and C under B, the result is [B, D, C]: direct children first, deeper levels
        // after them.
        foreach (var item in childerns.ToList())
            childerns.AddRange(await GetAllChildren(item));
        return childerns;
    }
}
