/*
 * Serves drug categories, which form a tree through ParentId, on top of the shared
 * business-service base. GetAll lists the newest categories of the clinics that GetRelatedClinic
 * returns for the caller. Edit first checks the entity with FoundValidation, and when a parent is
 * given it walks the category's subtree with GetAllChildren so no loop can form, then hands the
 * model to the base Edit. Failures in both public methods are logged and come back as null.
 */
using AutoMapper;
using Chronicle.Services;
using ClinicModel.DrugSection;
using HealthyPlusCommonHelper;
using HealthyPlusModel;
using HealthyPlusModel.DrugSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ClinicService.DrugSection
{
    public class DrugCategoryService : BaseBusinessService<DrugCategory, DrugCategoryViewModel>, IDrugCategoryService
    {
        public DrugCategoryService(HealthyPlusContext db,
                             IExternalApiLoggingService externalLogService,
                             IMapper mapper, IErrorLoggingService errorLogger,
                             IHttpContextAccessor httpContextAccessor) : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
        }
        public async Task<object> GetAll(int clinicId, string clinicUserId)
        {
            try
            {
                var relatedClinicIds = await GetRelatedClinic(clinicId, clinicUserId);
                // Sorting newest first before Take keeps the 500 most recently created categories,
                // and the projection returns only ids, name, code, parent and a small clinic
                // object rather than whole entities.
                var list = await db.DrugCategories.Include(s => s.Clinic).Where(s=> relatedClinicIds.Contains(s.ClinicId)).OrderByDescending(s=>s.CreatedDate).Take(500).AsNoTracking().Select(s => new
                {
                    s.DrugCategoryId,
                    s.Name,
                    s.Code,
                    s.ParentId,
                    Clinic = new { ClinicId = s.Clinic.ClinicId, Name = s.Clinic.Name }
                }).ToListAsync();
                return list;
            }
            catch (Exception ex)
            {
                await LogError(ex, this.GetType().Name + "/GetAll");
                // A null return marks a failure, while a query with no matches yields an empty
                // list.
                return null;
            }

        }
        public override async Task<DrugCategoryViewModel> Edit(DrugCategoryViewModel model, int clinicId, string clinicUserId)
        {
            try
            {
                var entity = await FoundValidation(model, clinicId);
                if (entity == null) return null;
                // A null ParentId makes the category a root, so no subtree walk is needed.
                if (model.ParentId != null)
                {
                    // GetAllChildren throws when the id is missing, and the catch below turns that
                    // into a null result.
                    var ids = await GetAllChildren(entity.DrugCategoryId);
                    // Rejects a parent that is this category or one of its descendants, which would
                    // close a loop in the tree. The thrown exception is caught below, so the caller only
                    // sees null.
                    if (ids.Contains(model.ParentId.Value) || model.ParentId.Value == entity.DrugCategoryId) throw new Exception("A father cannot be one of the children.");
                }
                // The base Edit is reached only after the parent check has passed.
                return await base.Edit(model, clinicId, clinicUserId);
            }
            catch (Exception ex)
            {
                await LogError(ex, model);
                return null;
            }
        }
        /// <summary>
        /// Collects every descendant id by recursion: for example, if category 1 has children 2 and
        /// 3 and category 2 has child 4, it returns [2, 3, 4], direct children first.
        /// </summary>
        async Task<List<int>> GetAllChildren(int id)
        {
            var childerns = new List<int>();
            var item = await db.DrugCategories.Include(s => s.Children).FirstOrDefaultAsync(dc => dc.DrugCategoryId == id) ?? throw new Exception("object not found");
            childerns.AddRange(item.Children.Select(s => s.DrugCategoryId).ToList());
            // Iterating over a copy lets the recursion append grandchildren to the list without
            // changing the collection being looped over.
            foreach (var child in childerns.ToList())
            {
                var list = await GetAllChildren(child);
                childerns.AddRange(list);
            }
            return childerns;
        }
    }
}
