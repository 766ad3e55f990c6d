/*
 * Creates, reads, edits and deletes a clinic's Operation records together with their OperationDrug
 * lines and ClinicBranchOperation links, on top of the generic BaseBusinessService. The operation
 * queries written here filter by clinicId as well as by id. Insert, Edit and Delete run inside one
 * database transaction that is rolled back when an exception is caught. Insert and Edit finish by
 * calling GetById, so callers get back the same projected shape a plain read returns. The IsLock
 * flag governs changes: a locked operation accepts only cost and active-state edits and is left
 * out of term searches until RemoveLock clears it. Most methods catch failures, log them through
 * LogError and return null or false instead of throwing.
 */
using AutoMapper;
using Chronicle.Services;
using ClinicService.DrugSection.Helper;
using HealthyPlusCommonHelper.OperationSection;
using HealthyPlusCore.Models;
using HealthyPlusCore.Models.OperationSection;
using HealthyPlusModel;
using HealthyPlusModel.OperationSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace ClinicService.OperationSection
{
    /// <summary>
    /// The operation helper supplies paged search and the current user's branch list; the drug
    /// helper shapes each drug's details inside GetById's result.
    /// </summary>
    public class OperationService(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IMapper mapper, IOperationCommonHelper operationCommonHelper, IDrugHelper drugHelper,IErrorLoggingService errorLogger,IHttpContextAccessor httpContextAccessor) : BaseBusinessService<Operation, OperationViewModel>(db, externalLogService, mapper,errorLogger, httpContextAccessor), IOperationService
    {

        private IOperationCommonHelper _operationCommonHelper = operationCommonHelper;
        private IDrugHelper _drugHelper = drugHelper;


        #region Base Actions

        public async Task<SearchResponseViewModel> Search(OperationSearchModel model, int clinicId,string clinicUserId)
        {
            try
            {
                // Paging and filtering are done entirely by the helper; clinicUserId is not used
                // here.
                SearchResponseViewModel response = await _operationCommonHelper.Search(model, clinicId);
                return response;
            }
            catch (Exception e)
            {
                await LogError(e, model);
                return null;
            }
        }

        public async Task<object> GetById(int id, int clinicId, string clinicUserId)
        {
            try
            {

                // Returns an anonymous projection rather than the Operation entity, so callers
                // must not cast the result to Operation. It is null when no operation matches both
                // id and clinic, or when the query throws.
                object model = await db.Operations.Where(s => s.ClinicId == clinicId && s.OperationId == id).Include(s => s.OperationDrug).ThenInclude(s => s.Drug).ThenInclude(s => s.DrugUnit).ThenInclude(s => s.Unit).Include(s => s.ClinicBranchOperation)
                    .Select(s => new
                                        {

                                            s.OperationId,
                                            s.OperationCategoryId,
                                            s.OperationTypeId,
                                            s.Code,
                                            s.Cost,
                                            s.Name,
                                            s.IsActive,
                                            s.IsLock,
                                            s.RelatedToTime,
                                            s.ShowToPatient,
                                            s.Color,
                                            s.BookingInstructions,
                                            OperationDrug = s.OperationDrug.Select(m => new
                                            {

                                                m.OperationDrugId,
                                                m.DrugId,
                                                m.DrugUnitId,
                                                m.OperationId,
                                                m.Code,
                                                m.Count,
                                                m.IsActive,
                                                Drug = m.Drug == null ? null : _drugHelper.SelectDrugDetails(m.Drug)




                                            }),
                                            ClinicBranchOperationList = s.ClinicBranchOperation.Select(s => s.ClinicBranchId).ToList()
                                        })
                    .FirstOrDefaultAsync();
                return model;

            }
            catch (Exception e)
            {
                await LogError(e, clinicUserId);
                return null;
            }
        }

        public override Task<List<OperationViewModel>> GetAll(int clinicId, string clinicUserId)
        {
            // Unconditionally throws; filtered listing goes through Search or SearchByTerm
            // instead.
            throw new Exception("you're not allowed to call this function");
        }

        public async Task<object> Insert(OperationViewModel model, int clinicId, string clinicUserId)
        {

            using IDbContextTransaction transaction = db.Database.BeginTransaction();

            try
            {

                Operation operation = Mapper.Map<Operation>(model);

                operation.ClinicId = clinicId;
                operation.CreatedDate = DateTime.UtcNow;
                operation.CreatedId = clinicUserId;
                // The operation code and the drug-line codes are numbered separately, each through
                // its own NextCode call.
                operation.Code = await NextCode(clinicId);
                operation.OperationDrug = [];

                int DrugCode = 0;
                // The next drug code is fetched once and then offset per line: if NextCode returns
                // 10 and three drug lines arrive, they get codes 10, 11 and 12.
                int DrugCodeForCode = await NextCode<OperationDrug>(clinicId);
                if (model.OperationDrug != null && model.OperationDrug.Count > 0)
                {

                    foreach (OperationDrugViewModel item in model.OperationDrug)
                    {
                        OperationDrug drug = Mapper.Map<OperationDrug>(item);

                        drug.ClinicId = clinicId;
                        // OperationId is not yet generated at this point; the Operation navigation
                        // set below is what links the line to its parent when EF Core saves the
                        // graph.
                        drug.OperationId = operation.OperationId;
                        drug.CreatedDate = DateTime.UtcNow;
                        drug.CreatedId = clinicUserId;
                        drug.Code = DrugCodeForCode + DrugCode;
                        drug.Operation = operation;
                        operation.OperationDrug.Add(drug);

                        DrugCode++;

                    }
                }

                if (model.ClinicBranchOperationList != null && model.ClinicBranchOperationList.Count > 0)
                {
                    foreach (int item in model.ClinicBranchOperationList)
                    {
                        // Branch links are attached through the navigation as well, so the parent,
                        // its drug lines and its branch links are all inserted by the single
                        // SaveChangesAsync below.
                        operation.ClinicBranchOperation.Add(new()
                        {
                            OperationId = operation.OperationId,
                            ClinicBranchId = item,
                            Operation = operation
                        });
                    }
                }

                await db.Operations.AddAsync(operation);
                await db.SaveChangesAsync();
                await transaction.CommitAsync();
                // GetById runs after the commit, so a failure inside it returns null even though
                // the insert has already been saved.
                return await GetById(operation.OperationId, clinicId, clinicUserId);

            }
            catch (Exception e)
            {
                await transaction.RollbackAsync();
                await LogError(e, model);
                return null;
            }

        }

        public async Task<object> Edit(OperationViewModel model, int clinicId, string clinicUserId)
        {


            // An edit must name the operation and keep at least one branch; otherwise it is
            // refused before any transaction starts. The non-empty list also matters below, where
            // every link for a branch missing from it is deleted.
            if (!model.OperationId.HasValue || model.ClinicBranchOperationList == null || model.ClinicBranchOperationList.Count == 0)
            {
                return null;
            }



            using IDbContextTransaction transaction = db.Database.BeginTransaction();
            try
            {

                // A missing operation throws here, and the catch turns that into a rollback, a log
                // entry and a null result.
                Operation operation = await db.Operations.FirstOrDefaultAsync(s => s.OperationId == model.OperationId && s.ClinicId == clinicId) ?? throw new Exception("Operation Nout Found");



                // On a locked operation only Cost and IsActive change; drug and branch lists in
                // the model are ignored, and the tracked entity is saved by the SaveChangesAsync
                // after this branch.
                if (operation.IsLock)
                {
                    operation.Cost = model.Cost;
                    operation.IsActive = model.IsActive;


                }
                else
                {


                    // The three child collections are added to skipedProperty before base.Edit
                    // runs, because they are reconciled individually below.
                    skipedProperty.AddRange(["OperationDrug", "OperationDrug_Delete", "ClinicBranchOperationList"]);
                    OperationViewModel? operationViewModel = await base.Edit(model, clinicId, clinicUserId);
                    if (operationViewModel == null || !operationViewModel.OperationId.HasValue)
                    {
                        throw new Exception("Error in Base Edit For operation in Service");
                    }

                    if (model.OperationDrug != null && model.OperationDrug.Count > 0)
                    {

                        foreach (OperationDrugViewModel item in model.OperationDrug)
                        {

                            // Drug lines are matched by clinic, operation and OperationDrugId; an
                            // id that finds nothing, whatever its value, makes the line be
                            // inserted as new.
                            OperationDrug? operationItem = await db.OperationDrugs.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.OperationId == operationViewModel.OperationId && s.OperationDrugId == item.OperationDrugId);
                            if (operationItem == null)
                            {
                                operationItem = Mapper.Map<OperationDrug>(item);
                                operationItem.ClinicId = clinicId;
                                operationItem.OperationId = operationViewModel.OperationId.Value;
                                // Each new line is saved before the next one is handled, so every
                                // NextCode call runs after the previous line's insert.
                                operationItem.Code = await NextCode<OperationDrug>(clinicId);
                                operationItem.CreatedId = clinicUserId;
                                operationItem.CreatedDate = DateTime.UtcNow;

                                db.OperationDrugs.Add(operationItem);
                                await db.SaveChangesAsync();

                            }
                            else
                            {

                                // An existing line keeps its Code, creation data and OperationId;
                                // only drug, unit, count and active state change.
                                operationItem.DrugId = item.DrugId;
                                operationItem.DrugUnitId = item.DrugUnitId;
                                operationItem.Count = item.Count;
                                operationItem.IsActive = item.IsActive;
                                operationItem.ModifiedId = clinicUserId;
                                operationItem.ModifiedDate = DateTime.UtcNow;

                                await db.SaveChangesAsync();





                            }
                        }
                    }

                    if (model.OperationDrug_Delete != null && model.OperationDrug_Delete.Count > 0)
                    {

                        // Ids that no longer match a line of this operation are skipped silently;
                        // the removals are saved by the final SaveChangesAsync.
                        foreach (int item in model.OperationDrug_Delete)
                        {

                            OperationDrug? operationItem = await db.OperationDrugs.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.OperationId == operationViewModel.OperationId && s.OperationDrugId == item);
                            if (operationItem != null)
                            {


                                db.OperationDrugs.Remove(operationItem);


                            }
                        }
                    }



                    // Branch links are reconciled against the submitted list: with existing
                    // branches {1, 2} and a list of {2, 3}, branch 3 is added here and branch 1 is
                    // removed below.
                    foreach (int item in model.ClinicBranchOperationList)
                    {
                        IQueryable<ClinicBranchOperation> clinicBranchOperations = db.ClinicBranchOperations.Where(s => s.ClinicBranchId == item && s.OperationId == model.OperationId);

                        if (await clinicBranchOperations.FirstOrDefaultAsync() == null)
                        {
                            _ = await db.ClinicBranchOperations.AddAsync(new()
                            {
                                OperationId = model.OperationId.Value,
                                ClinicBranchId = item
                            });




                            _ = await db.SaveChangesAsync();

                        }
                    }


                    // Removes every link of this operation whose branch is not in the submitted
                    // list.
                    IQueryable<ClinicBranchOperation> deleteClinicBranchOperations = db.ClinicBranchOperations.Where(s => s.OperationId == operationViewModel.OperationId && !model.ClinicBranchOperationList.Contains(s.ClinicBranchId));
                    List<ClinicBranchOperation> deleteClinicBranchOperationsually = await deleteClinicBranchOperations.ToListAsync();
                    db.ClinicBranchOperations.RemoveRange(deleteClinicBranchOperationsually);

                }

                _ = await db.SaveChangesAsync();
                await transaction.CommitAsync();


                // As in Insert, the returned value is the GetById projection, not the view model.
                return await GetById(model.OperationId.Value, clinicId, clinicUserId);


            }
            catch (Exception e)
            {
                await transaction.RollbackAsync();
                await LogError(e, model);
                return null;
            }
        }

        public async override Task<bool> Delete(int id, int clinicId, string clinicUserId)
        {
            using IDbContextTransaction transaction = db.Database.BeginTransaction();
            try
            {


                // The two-argument GetById comes from the base class; anything other than an
                // Operation, including null, is treated as not found and returns false.
                Operation? data = await GetById(id, clinicId) is not Operation data1
                   ? null
                   : data1;
                if (data == null)
                {

                    return false;
                }


                // Drug lines and branch links are removed together with the parent, and a single
                // SaveChangesAsync commits all three deletions.
                List<OperationDrug> DrugOperations = await db.OperationDrugs.Where(s => s.ClinicId == clinicId && s.OperationId == id).ToListAsync();
                db.OperationDrugs.RemoveRange(DrugOperations);

                List<ClinicBranchOperation> clinicBranchOperations = await db.ClinicBranchOperations.Where(s => s.OperationId == data.OperationId).ToListAsync();
                db.ClinicBranchOperations.RemoveRange(clinicBranchOperations);


                _ = db.Operations.Remove(data);
                _ = await db.SaveChangesAsync();
                await transaction.CommitAsync();

                return true;
            }
            catch (Exception e)
            {
                await transaction.RollbackAsync();
                await LogError(e, id);
                return false;

            }
        }



        #endregion

        public async Task<object> SearchByTerm(string term, string? includeIds, int clinicId, string clinicUserId)
        {
            try
            {

                List<int> clinicBranchList = (await _operationCommonHelper.GetClinicBranchForClinicUser(clinicId, clinicUserId));

                // A null term throws here and is reported as a null result; an empty term keeps
                // every operation that passes the other conditions.
                string lowerCasedTerm = term.ToLower();
                // includeIds is a comma-separated id list, for example "5,7" becomes [5, 7]; an
                // entry that is not an integer throws and the method returns null.
                int[] ids = string.IsNullOrEmpty(includeIds) ? [] : [.. includeIds.Split(',').Select(int.Parse)];


                // Because && binds tighter than ||, an id listed in includeIds bypasses the branch
                // and term checks, while every result must still be unlocked and active. Other
                // operations must be offered in one of the user's branches and have the term in
                // their own name or their category's name.
                object operations = await GetAll(clinicId, null,
                    (s => !s.IsLock &&
                     s.IsActive &&
                     (ids.Contains(s.OperationId) ||
                     s.ClinicBranchOperation.Any(s => s.OperationId == s.OperationId && clinicBranchList.Contains(s.ClinicBranchId)) &&
                     (string.IsNullOrEmpty(lowerCasedTerm) || s.Name.ToLower().Contains(lowerCasedTerm) || s.OperationCategory.Name.ToLower().Contains(lowerCasedTerm)))),
                    s => new
                    {
                        OperationId = s.OperationId,
                        OperationCategoryId = s.OperationCategoryId,
                        OperationCategoryForDisplay = s.OperationCategory,
                        Name = s.Name,
                        Cost = s.Cost
                    }

                );


                return operations;


            }
            catch (Exception e)
            {
                await LogError(e, term);
                return null;
            }
        }

        public async Task<bool> RemoveLock(int id, int clinicId, string clinicUserId)
        {
            try
            {
                // Uses the same base lookup and Operation type check as Delete; no transaction is
                // opened because only one flag changes.
                Operation? operation = await GetById(id, clinicId) is not Operation operation1
                    ? null
                    : operation1;
                if (operation == null)
                {
                    return false;
                }

                // Clearing the lock lets Edit change every field again and lets SearchByTerm
                // return the operation.
                operation.IsLock = false;

                await db.SaveChangesAsync();

                return true;
            }
            catch (Exception e)
            {
                await LogError(e, id);
                return false;
            }

        }


        public async Task<string> GetBookingInstructions(int id, int clinicId, string clinicUserId)
        {
            try
            {
                // A missing operation throws and is caught below, so null means either no
                // operation or no instructions anywhere up the chain.
                Operation operation = (await GetById(id, clinicId) is not Operation operation1
                    ? null
                    : operation1) ?? throw new Exception("Operation Not Found");
                // The operation's own text wins; the category chain is consulted only when it is
                // null or empty.
                if (!string.IsNullOrEmpty(operation.BookingInstructions))
                {
                    return operation.BookingInstructions;
                }

                if (operation.OperationCategoryId.HasValue)
                {
                    return await GetCategoryBookingInstructions(operation.OperationCategoryId.Value);
                }
                return null;

            }
            catch (Exception e)
            {
                await LogError(e,id);
                return null;
            }
        }

        /// <summary>
        /// Walks up the category tree: if category 12 has no text and its parent 4 has some, 4's
        /// text is returned. A missing category throws, which the caller's catch turns into null.
        /// </summary>
        async Task<string> GetCategoryBookingInstructions(int operationCategoryId)
        {
            OperationCategory operationCategory = await db.OperationCategories.FirstOrDefaultAsync(s=>s.OperationCategoryId == operationCategoryId) ?? throw new Exception("Operation Category Not Found");


            if(!string.IsNullOrEmpty(operationCategory.BookingInstructions))
                return operationCategory.BookingInstructions;
            else if(operationCategory.ParentId.HasValue)
                return await GetCategoryBookingInstructions(operationCategory.ParentId.Value);

            // Reached when a category without text has no parent, meaning no level of the chain
            // supplied instructions.
            return null;
        }

    }
}
