/*
 * Manages clinic bundles, each a priced set of operation items that can nest under a parent
 * bundle, using the Entity Framework Core context and mapper held by the base service. Insert,
 * Edit and Delete each open an explicit database transaction that is committed on success, rolled
 * back on any exception and disposed in finally. Failures are logged and returned to callers as
 * null or false, not thrown. Insert and Edit both end by calling GetById, which maps the bundle,
 * its items and its whole child tree into view models. Locked bundles accept only a narrow edit
 * and cannot be deleted.
 */
using AutoMapper;
using ClinicModel;
using ClinicModel.BundleSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using HealthyPlusCore.Models;
using HealthyPlusCore.Models.BundleSection;
using HealthyPlusModel;
using HealthyPlusModel.BundleSection;
using Chronicle.Services;
using HealthyPlusCommonHelper.BundleSection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.PatientSection;
using HealthyPlusModel.PatientSection.PatientBundleSection;

namespace ClinicService.BundleSection
{
    /// <summary>
    /// Builds on BaseBusinessService for shared members such as db, Mapper, LogError, NextCode and
    /// the base Edit, and adds bundle tree loading and item bookkeeping.
    /// </summary>
    public class BundleService : BaseBusinessService<Bundle, BundleViewModel>, IBundleService
    {
        /// <summary>
        /// Search is delegated to this helper; the service keeps no other state of its own beyond
        /// what the base holds.
        /// </summary>
        private IBundleCommonHelper bundleCommonHelper;

        public BundleService(HealthyPlusContext db,
            IExternalApiLoggingService externalLogService,
            IMapper mapper,
            IBundleCommonHelper bundleCommonHelper,
            IErrorLoggingService errorLogger,
            IHttpContextAccessor httpContextAccessor)
            : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
            this.bundleCommonHelper = bundleCommonHelper;
        }

        /// <summary>
        /// Always throws, so an unfiltered list cannot be fetched through this service; listing
        /// goes through Search or SearchByTerm instead.
        /// </summary>
        public override Task<List<BundleViewModel>> GetAll(int clinicId, string clinicUserId)
        {
            throw new Exception("you're not allowed to call this function");
        }

        public async Task<SearchResponseViewModel> Search(BundleSearchModel model, int clinicId, string clinicUserId)
        {
            try
            {
                // The helper does the filtering for the given clinic; clinicUserId is not passed
                // on.
                var result = await bundleCommonHelper.Search(model, clinicId);
                return result;
            }
            catch (Exception ex)
            {
                // Exceptions are logged together with the search model and turned into a null
                // result, so callers must handle null.
                await LogError(ex, model);
                return null;
            }
        }

        public override async Task<BundleViewModel> GetById(int id, int clinicId, string clinicUserId)
        {
            try
            {
                // Only direct children are eager loaded here. LoadChildrenRecursive loads the
                // deeper levels.
                var data = await db.Bundles
                    .Include(s => s.Children)
                    .FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.BundleId == id);

                // A missing bundle, or one that belongs to another clinic, throws here; the catch
                // below logs it and returns null.
                if (data == null)
                    throw new Exception($"Bundle with Id {id} Not Found");

                var bundle = Mapper.Map<BundleViewModel>(data);

                // ✅ جلب BundleItems
                bundle.BundleItem = await LoadBundleItems(id, clinicId);

                // ✅ جلب Children بشكل recursive
                bundle.Childrens = await LoadChildrenRecursive(data.Children, clinicId);

                return bundle;
            }
            catch (Exception ex)
            {
                await LogError(ex, id);
                return null;
            }
        }

        public override async Task<BundleViewModel> Insert(BundleViewModel model, int clinicId, string clinicUserId)
        {
            // An empty item list is refused before any transaction opens, so an inserted bundle
            // starts with at least one item.
            if (model.BundleItem.Count == 0) { return null; }

            var transaction = db.Database.BeginTransaction();

            try
            {
                if (model.ParentId != null)
                {
                    // Only a bundle with a parent goes through this check; if it throws, the catch
                    // rolls back and returns null.
                    await AssertBookCustomPackageEnabledAsync(clinicId, clinicUserId);
                }

                var item = Mapper.Map<Bundle>(model);
                // Set4C runs on the mapped entity before the items are built, and the instance it
                // returns replaces item.
                item = await Set4C(item, clinicId, clinicUserId);

                item.IsActive = true;
                // The mapped item list is discarded and rebuilt below, so each item gets its
                // clinic, audit and code fields set here.
                item.BundleItem = new List<BundleItem>();
                var nxt = 0;
                var total = 0.0;
                // NextCode is fetched once and each item adds its loop index, so with nextCode 50,
                // three items get codes 50, 51 and 52.
                var nextCode = await NextCode<BundleItem>(clinicId);
                if (model.BundleItem != null && model.BundleItem.Count > 0)
                {
                    foreach (var x in model.BundleItem)
                    {
                        var bundleItem = Mapper.Map<BundleItem>(x);
                        bundleItem.ClinicId = clinicId;
                        bundleItem.BundleId = item.BundleId;
                        bundleItem.CreatedDate = DateTime.UtcNow;
                        bundleItem.CreatedId = clinicUserId;
                        bundleItem.Code = nextCode + nxt;
                        // BundleId has not been generated yet at this point; the Bundle navigation
                        // lets EF Core fill in the key when SaveChangesAsync inserts the bundle.
                        bundleItem.Bundle = item;
                        item.BundleItem.Add(bundleItem);
                        // The total is the sum of price times count: items of 100 x 2 and 50 x 1
                        // give 250.
                        total += x.Price * x.Count;
                        nxt++;
                    }
                }

                item.TotalPrice = total;
                await db.Bundles.AddAsync(item);

                await db.SaveChangesAsync();
                await transaction.CommitAsync();
                // The reread runs after commit, so the response reflects stored data including
                // child bundles; if that read fails, the result is null while the insert stays
                // committed.
                return await GetById(item.BundleId, clinicId, clinicUserId);
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                await LogError(ex, model);
                return null;
            }
            finally
            {
                if (transaction != null) transaction.Dispose();
            }
        }
        public override async Task<BundleViewModel> Edit(BundleViewModel model, int clinicId, string clinicUserId)
        {
            // Requests with no id or no items are refused before a transaction opens.
            if (model.BundleId == null || model.BundleItem.Count == 0) return null;
            var transaction = db.Database.BeginTransaction();
            try
            {
                var old = await db.Bundles.FirstOrDefaultAsync(s => s.BundleId == model.BundleId && s.ClinicId == clinicId);
                var bun = old ?? throw new Exception("Bundle Not Found");
                // A locked bundle takes a narrow update: only end date, limit, active flag and
                // item prices change, while item counts and which items belong to the bundle stay
                // as stored.
                if (bun?.IsLock ?? false)

                {
                    bun.EndDate = model.EndDate;
                    bun.LimitedNumber = model.LimitedNumber;
                    bun.IsActive = model.IsActive;
                    var items = await db.BundleItems.Where(s => s.BundleId == model.BundleId && s.ClinicId == clinicId).ToListAsync();
                    foreach (var item in items)
                    {
                        // Stored items that are absent from the request keep their price, and
                        // request items with no stored match are ignored in this branch.
                        var update = model.BundleItem.FirstOrDefault(s => s.BundleItemId == item.BundleItemId);
                        if (update != null)
                        {

                            item.ModifiedId = clinicUserId;
                            item.ModifiedDate = DateTime.UtcNow;
                            item.Price = update.Price;
                        }
                    }
                    // The total is recomputed from all stored items at their new prices, so a
                    // stored item of count 3 moved from 10 to 12 adds 36.
                    bun.TotalPrice = items.Sum(s => s.Price * s.Count);

                    await db.SaveChangesAsync();
                    await transaction.CommitAsync();
                }
                else
                {


                    // The item collections are written by hand below, so their names are added to
                    // skipedProperty before the base Edit copies the bundle's own fields.
                    skipedProperty.AddRange(new[]{
                    "BundleItem",
                    "BundleItem_Delete",
                    "Childrens",
                });
                    var X = await base.Edit(model, clinicId, clinicUserId);

                    // A null from base.Edit becomes an exception, so the whole transaction rolls
                    // back.
                    var item = X ?? throw new Exception("Error in Base Edit of Bundle");
                    var nextCode = await NextCode<BundleItem>(clinicId);
                    // Each new item takes nxt plus a counter i that advances only on inserts, so
                    // with nextCode 80, two new items get 80 and 81 while updated items keep their
                    // codes.
                    var nxt = nextCode;
                    var i = 0;
                    var total = 0.0;

                    if (model.BundleItem != null && model.BundleItem.Count > 0)
                    {
                        if (model.BundleId != null)
                        {
                            foreach (var X2 in model.BundleItem)
                            {
                                // A request item matches only a stored item with the same id in
                                // this bundle and clinic; any unmatched id is inserted as a new
                                // item.
                                var items = await db.BundleItems.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.BundleId == item.BundleId && s.BundleItemId == X2.BundleItemId);
                                if (items == null)
                                {
                                    items = Mapper.Map<BundleItem>(X2);
                                    items.ClinicId = clinicId;
                                    items.BundleId = model.BundleId.Value;
                                    items.CreatedDate = DateTime.UtcNow;
                                    items.CreatedId = clinicUserId;
                                    items.Code = nxt + i;
                                    await db.BundleItems.AddAsync(items);
                                    // Each new item is saved at once inside the open transaction,
                                    // so a later failure still rolls it back.
                                    await db.SaveChangesAsync();
                                    i++;
                                }
                                else
                                {
                                    items.ModifiedId = clinicUserId;
                                    items.ModifiedDate = DateTime.UtcNow;
                                    items.OperationId = X2.OperationId;
                                    items.Count = X2.Count;
                                    items.Price = X2.Price;
                                }
                                // The total is built only from the items in the request, whether
                                // new or updated.
                                total += X2.Price * X2.Count;

                            }
                        }
                    }


                    // Ids in the delete list that do not belong to this bundle and clinic are
                    // skipped without error.
                    if (model.BundleItem_Delete != null && model.BundleItem_Delete.Count > 0)
                    {
                        foreach (var itemId in model.BundleItem_Delete)
                        {
                            var items = await db.BundleItems.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.BundleId == item.BundleId && s.BundleItemId == itemId);
                            if (items != null)
                            {
                                db.BundleItems.Remove(items);
                            }
                        }
                    }


                    // The bundle is read again after base.Edit so the recomputed total is written
                    // in the same save as the item removals.
                    var bundle = await db.Bundles.FirstOrDefaultAsync(s => s.BundleId == model.BundleId);
                    var bundl = bundle ?? throw new Exception("Bundle Not Found");
                    bundl.TotalPrice = total;
                    await db.SaveChangesAsync();
                    await transaction.CommitAsync();
                }


                if (model.BundleId == null)
                    return null;
                // Both branches finish by reloading the full bundle tree for the response.
                return await GetById(model.BundleId.Value, clinicId, clinicUserId);
            }
            catch (Exception ex)
            {
                // Rolling back also undoes new items that were saved one by one inside the loop.
                await transaction.RollbackAsync();

                await LogError(ex, model);
                return null;
            }
            finally
            {
                if (transaction != null) transaction.Dispose();
            }
        }

        public override async Task<bool> Delete(int id, int clinicId, string clinicUserId)
        {
            var transaction = db.Database.BeginTransaction();
            try
            {
                // This is the two-argument GetById overload, not the one above; its result goes to
                // db.Bundles.Remove, so it is a Bundle entity.
                var data = await GetById(id, clinicId);

                // Missing and locked bundles are refused the same way: the throw is caught, rolled
                // back and reported as false.
                if (data == null || data.IsLock)
                    throw new Exception("Bundle Not Found or Bumdle Is Lock");

                // The bundle's items are removed in the same save as the bundle itself.
                var items = await db.BundleItems.Where(s => s.ClinicId == clinicId && s.BundleId == id).ToListAsync();
                db.BundleItems.RemoveRange(items);
                db.Bundles.Remove(data);
                await db.SaveChangesAsync();
                await transaction.CommitAsync();

                return true;
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();

                await LogError(ex, id);
                return false;
            }
            finally
            {
                if (transaction != null) transaction.Dispose();
            }
        }


        public async Task<object> SearchByTerm(string term, string includeIds, bool topLevelOnly, int clinicId, string clinicUserId)
        {
            try
            {
                int[] ids = null;

                // includeIds is a comma-separated list of ids; a non-numeric entry makes int.Parse
                // throw, which is caught and returns null.
                if (!string.IsNullOrEmpty(includeIds))
                {
                    ids = includeIds.Split(',').Select(int.Parse).ToArray();
                }

                // In the query below, an empty term lets every active bundle of the clinic
                // through, topLevelOnly true keeps only bundles with no ParentId, and matches are
                // ordered by name and cut at 20 before any union.
                term = term?.ToLower();

                // أفضل 20
                var baseQuery = db.Bundles
                    .Where(s => s.ClinicId == clinicId
                        && s.IsActive
                        && (string.IsNullOrEmpty(term)
                            || s.Name.Contains(term)
                            || s.Code.ToString().Contains(term)
                            || (!string.IsNullOrEmpty(s.Notes) && s.Notes.Contains(term)))
                            && (!topLevelOnly || (topLevelOnly && s.ParentId == null))
                    )
                    .OrderBy(s => s.Name)
                    .Take(20)
                    .AsNoTracking();

                // Bundles named in includeIds are added by clinic and id alone, even when they are
                // inactive, do not match the term or have a parent, so they appear alongside the
                // top 20 matches.
                if (ids != null)
                {
                    // نضيف الحزم المطلوبة تحديدًا
                    var additional = db.Bundles.AsNoTracking().Where(s => s.ClinicId == clinicId && ids.Contains(s.BundleId));

                    baseQuery = baseQuery.Union(additional);
                }

                // Each row counts the PatientBundles that reference it as BookingBundle; Distinct
                // then drops rows that both parts of the union return.
                var result = await baseQuery.Select(s => new
                {
                    BundleId = s.BundleId,
                    Name = s.Name,
                    TotalPrice = s.TotalPrice,
                    IsLock = s.IsLock,
                    Code = s.Code,
                    IsActive = s.IsActive,
                    EndDate = s.EndDate,
                    StartDate = s.StartDate,
                    PackageValidityByMonth = s.PackageValidityByMonth,
                    LimitedNumber = s.LimitedNumber,
                    ParentId = s.ParentId,
                    BookingBundle = db.PatientBundles.Where(pb => pb.BundleId == s.BundleId).Count()
                }).Distinct().ToListAsync();

                return result;
            }
            catch (Exception ex)
            {
                await LogError(ex, term);
                return null;
            }
        }
        


        public async Task<bool> RemoveLock(int id, int clinicId, string clinicUserId)
        {
            try
            {
                // Uses the two-argument GetById and saves through db without a transaction; a
                // missing bundle returns false, and any exception is logged and also returns
                // false.
                var bundle = await GetById(id, clinicId);
                if (bundle == null) { return false; }
                bundle.IsLock = false;
                await db.SaveChangesAsync();
                return true;
            }
            catch (Exception ex)
            {
                await LogError(ex, id);
                return false;
            }
        }


        #region Helpers for GetById

        /// <summary>
        /// Walks the tree depth first. It loads each child's Children collection before
        /// descending. A cycle in ParentId links would recurse without end.
        /// </summary>
        private async Task<List<BundleViewModel>> LoadChildrenRecursive(ICollection<Bundle> children, int clinicId)
        {
            var result = new List<BundleViewModel>();

            // Each level runs one items query and one children query per child, so deep or wide
            // trees cost two round trips per node.
            foreach (var child in children)
            {
                // The mapped child's own item and child lists are replaced by the loads below.
                var childViewModel = Mapper.Map<BundleViewModel>(child);

                childViewModel.BundleItem = await LoadBundleItems(child.BundleId, clinicId);
                // The next level has to be loaded explicitly because GetById's Include brought in
                // only the top bundle's direct children.
                await db.Entry(child).Collection(c => c.Children).LoadAsync();
                childViewModel.Childrens = await LoadChildrenRecursive(child.Children, clinicId);

                result.Add(childViewModel);
            }

            return result;
        }

        private async Task<List<BundleItemViewModel>> LoadBundleItems(int bundleId, int clinicId)
        {
            // The projection reads the operation name through the Operation navigation, and the
            // final Map copies the result into a new list of the same view model type.
            var items = await db.BundleItems
                .Include(s => s.Operation)
                .Where(s => s.BundleId == bundleId && s.ClinicId == clinicId)
                .Select(s => new BundleItemViewModel
                {
                    BundleItemId = s.BundleItemId,
                    Code = s.Code,
                    OperationId = s.OperationId,
                    Name = s.Operation.Name,
                    Count = s.Count,
                    Price = s.Price,
                })
                .ToListAsync();

            return Mapper.Map<List<BundleItemViewModel>>(items);
        }


        #endregion
    }
}
