using AutoMapper;
using Chronicle.Services;
using HealthyPlusCore.Models.OperationSection;
using HealthyPlusModel;
using HealthyPlusModel.OperationSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace ClinicService.OperationSection
{
    /// <summary>
    /// Provides services for managing operation categories, including creating, retrieving, updating, and deleting
    /// operation category records.
    /// </summary>
    /// <param name="db">The database context used to perform operations on operation categories and related entities.</param>
    /// <param name="externalLogService">Service for logging external API requests and responses.</param>
    /// <param name="mapper">AutoMapper instance used for object-to-object mapping between entities and view models.</param>
    /// <param name="errorLogger">Service for logging errors that occur during service operations.</param>
    /// <param name="httpContextAccessor">Provides access to the current HTTP context for accessing request information.</param>
    public class OperationCategoryService(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IMapper mapper, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor) : BaseBusinessService<OperationCategory, OperationCategoryViewModel>(db, externalLogService, mapper, errorLogger, httpContextAccessor), IOperationCategoryService
    {
        #region Actions
        public override async Task<OperationCategoryViewModel?> Edit(OperationCategoryViewModel model, int clinicId, string clinicUserId)
        {
            try
            {
                // A null here means the record was not found for this clinic, so nothing is
                // changed.
                var entity = await FoundValidation(model, clinicId);
                if (entity is null) return null;
                if (model.ParentId.HasValue)
                {
                    // Collects every descendant id of the category being edited, so a cycle
                    // through any depth is caught, not just direct children.
                    var operationIds = await GetAllChildren(entity.OperationCategoryId);
                    if (model.ParentId.Value == entity.OperationCategoryId || operationIds.Contains(model.ParentId.Value))
                    {
                        // Setting the parent to the category itself or a descendant would make the
                        // tree circular; the catch below logs this and returns null instead of throwing.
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

        #endregion
        #region Helper 
        /// <summary>
        /// Returns descendants of every given id combined; overlapping subtrees yield duplicate
        /// ids, and an empty input yields an empty list.
        /// </summary>
        public async Task<List<int>> GetAllChildren(List<int> categoryIds)
        {
            var childerns = new List<int>();
            foreach (var item in categoryIds)
            {
                childerns.AddRange(await GetAllChildren(item));

            }
            return childerns;
        }
        private async Task<List<int>> GetAllChildren(int id)
        {
            var childerns = new List<int>();
            // Loads one level of children per query; a tree of N categories costs N round trips.
            // Any missing id aborts the whole walk.
            OperationCategory? category = await db.OperationCategories.Include(s => s.Children).FirstOrDefaultAsync(dc => dc.OperationCategoryId == id) ?? throw new Exception("object not found");
            childerns.AddRange(category.Children.Select(s => s.OperationCategoryId).ToList());
            // Iterates over a snapshot because the recursive results are appended to the same list
            // during the loop.
            foreach (var item in childerns.ToList())
            {
                childerns.AddRange(await GetAllChildren(item));
            }
            return childerns;
        }
        #endregion
    }
}
