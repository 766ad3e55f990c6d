/*
 * Keeps the consumables attached to operation records and lists them alongside sales bills.
 * Insert, edit and delete each run in a database transaction: the consumable row is saved, then
 * the doctor-operation ratio service recomputes for the owning operation record, and both are
 * committed or rolled back together. Search runs up to two queries, one over operation records and
 * one over sales bills, merges the results into a single list sorted by date, and pages it in
 * memory. UpdatePrices copies a drug unit's cost onto a consumable's price. Exceptions are logged
 * and returned as null or false, except GetAll, which throws.
 */
using AutoMapper;
using ClinicModel.OperationRecordSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using ClinicService.MedicalStaffSection;
using Chronicle.Services;
using HealthyPlusCommonHelper;
using HealthyPlusCore.Models;
using HealthyPlusModel;
using HealthyPlusModel.OperationRecordSection;
using HealthyPlusModel.StockTransactionSection.Sales;
using HealthyPlusCore.Helpers;

namespace ClinicService.OperationRecordSection
{
    /// <summary>
    /// Builds on BaseBusinessService, which supplies the context, mapping, lookups, code numbering,
    /// branch and stock checks and error logging used below. This class overrides the write paths
    /// to add the ratio recalculation.
    /// </summary>
    public class OperationRecordConsumableService : BaseBusinessService<OperationRecordConsumable, OperationRecordConsumableViewModel>,
        IOperationRecordConsumableService
    {
        /// <summary>
        /// Injected ratio recalculator, called after every successful insert, edit or delete and
        /// before the commit.
        /// </summary>
        private readonly IDoctorOperationRatioService doctorOperationRatioService;
        public OperationRecordConsumableService(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IMapper mapper, IDoctorOperationRatioService doctorOperationRatioService, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor)
            : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
            this.doctorOperationRatioService = doctorOperationRatioService;
        }

        /// <summary>
        /// Always throws, so a generic listing of this entity gives an exception rather than an
        /// empty list. Lists are served through Search instead.
        /// </summary>
        public override Task<List<OperationRecordConsumableViewModel>> GetAll(int clinicId, string clinicUserId)
        {
            throw new Exception("you're not allowed to call this function");
        }

        /// <summary>
        /// Maps the view model and stamps the clinic, the UTC creation time, the creating user and
        /// the next code. It saves, recomputes the ratio, commits, and then reloads the row as a
        /// view model. Returns null on any failure.
        /// </summary>
        public override async Task<OperationRecordConsumableViewModel> Insert(OperationRecordConsumableViewModel model, int clinicId, string clinicUserId)
        {
            // The transaction opens first so the code assignment, the insert and the ratio update
            // all roll back as one unit.
            var trans = db.Database.BeginTransaction();
            try
            {
                var data = Mapper.Map<OperationRecordConsumable>(model);
                data.ClinicId = clinicId;
                data.CreatedDate = DateTime.UtcNow;
                data.CreatedId = clinicUserId;
                data.Code = await NextCode(clinicId);

                db.OperationRecordConsumables.Add(data);
                // Saving before the ratio call writes the row and generates its key. GetById later
                // depends on that key.
                await db.SaveChangesAsync();
                // If this call throws, the catch rolls back the insert as well, so no consumable
                // is kept without its ratio update.
                await doctorOperationRatioService.UpdateDoctorRatio(data.OperationRecordId, clinicId, clinicUserId);
                await trans.CommitAsync();

                // Reads the row back only after the commit, so the caller receives the stored
                // state.
                return await GetById(data.OperationRecordConsumableId, clinicId, clinicUserId);
            }
            catch (Exception ex)
            {
                await trans.RollbackAsync();
                await LogError(ex, model);
                // Null is the only failure signal, so callers must check for it.
                return null;
            }
            finally { trans?.Dispose(); }
        }

        /// <summary>
        /// A model without an id returns null before any transaction is opened.
        /// </summary>
        public override async Task<OperationRecordConsumableViewModel> Edit(OperationRecordConsumableViewModel model, int clinicId, string clinicUserId)
        {
            if (!model.OperationRecordConsumableId.HasValue) return null;
            var trans = db.Database.BeginTransaction();
            try
            {
                // A null result from the base Edit is turned into an exception, so the catch rolls
                // back the transaction instead of committing a partial change.
                var result = await base.Edit(model, clinicId, clinicUserId) ?? throw new Exception("Error in base Edit for Operation Record Consumable");
                // The operation record id comes from the edited result, not from the incoming
                // model.
                await doctorOperationRatioService.UpdateDoctorRatio(result.OperationRecordId, clinicId, clinicUserId);
                await trans.CommitAsync();
                return await GetById(model.OperationRecordConsumableId.Value, clinicId, clinicUserId);
            }
            catch (Exception ex)
            {
                await trans.RollbackAsync();
                await LogError(ex, model);
                return null;
            }
            finally { trans?.Dispose(); }
        }
        /// <summary>
        /// Returns false when the row is not found for this clinic. That early return leaves the
        /// try without a commit, and the finally then disposes the transaction.
        /// </summary>
        public override async Task<bool> Delete(int id, int clinicId, string clinicUserId)
        {
            var trans = db.Database.BeginTransaction();
            try
            {
                // This two-argument overload returns the tracked entity, which Remove needs, not a
                // view model.
                var data = await GetById(id, clinicId);
                if (data == null) return false;
                db.OperationRecordConsumables.Remove(data);
                await db.SaveChangesAsync();
                // The removed entity is still in memory, so its OperationRecordId can be read
                // after the delete is saved.
                await doctorOperationRatioService.UpdateDoctorRatio(data.OperationRecordId, clinicId, clinicUserId);
                await trans.CommitAsync();
                return true;
            }
            catch (Exception ex)
            {
                await trans.RollbackAsync();
                await LogError(ex, id);
                return false;
            }
            finally { trans?.Dispose(); }
        }

        /// <summary>
        /// RecordSource selects the sources: null queries both, 1 only operation records, 2 only
        /// sales bills. Any other value queries neither and returns Total 0 with empty Data.
        /// </summary>
        public async Task<SearchResponseViewModel> Search(OperationRecordConsumableSearchModel model, int clinicId, string clinicUserId)
        {
            try
            {
                // An empty or missing branch list is replaced with the user's own branches. A
                // supplied list is checked against the user through CheckClinicUserClinicBranch.
                if (model.ClinicBranchList == null || model.ClinicBranchList.Count == 0)
                    model.ClinicBranchList = await GetClinicUserBranches(clinicUserId);
                else
                    await CheckClinicUserClinicBranch(model.ClinicBranchList, clinicUserId);

                // Same rule for stocks. The stock list filters only sales bills.
                if (model.ClinicStockList == null || model.ClinicStockList.Count == 0)
                    model.ClinicStockList = await GetClinicUserStocks(clinicUserId);
                else
                    await CheckClinicUserClinicStock(model.ClinicStockList, clinicUserId);

                // Widens the range to whole days. For example, From and To both on the 5th become
                // 00:00:00 and 23:59:59 of the 5th, so records from the entire day match.
                model.OperationDateFrom = DateTimeHelper.ChangeTime(model.OperationDateFrom, 0, 0, 0, 0);
                model.OperationDateTo = DateTimeHelper.ChangeTime(model.OperationDateTo, 23, 59, 59, 0);

                // Each item is an anonymous type of a different shape, so its sort key is kept
                // beside it in a tuple.
                var combined = new List<(DateTime SortDate, object Item)>();

                if (model.RecordSource == null || model.RecordSource == 1)
                {
                    var operationRecords = await SearchOperationRecords(model, clinicId);
                    foreach (var record in operationRecords)
                    {
                        // The items are typed as object, so dynamic is needed to read SortDate at
                        // runtime.
                        combined.Add(((DateTime)((dynamic)record).SortDate, record));
                    }
                }

                if (model.RecordSource == null || model.RecordSource == 2)
                {
                    var salesBills = await SearchSalesBills(model, clinicId);
                    foreach (var bill in salesBills)
                    {
                        combined.Add(((DateTime)((dynamic)bill).SortDate, bill));
                    }
                }

                // Both result sets are fully loaded before sorting and paging. For example, 30
                // records plus 20 bills give Total 50, and Skip 40 with Take 20 returns the last
                // 10. The sort is stable, so on equal dates operation records stay ahead of bills.
                combined = combined.OrderByDescending(x => x.SortDate).ToList();

                return new SearchResponseViewModel()
                {
                    Total = combined.Count,
                    Data = combined.Skip(model.Skip).Take(model.Take).Select(x => x.Item).ToList()
                };
            }
            catch (Exception ex)
            {
                await LogError(ex, model);
                return null;
            }
        }

        /// <summary>
        /// Any filter list or value that is null is ignored. When a category list is given,
        /// operations with no category are excluded, because the category id must be non-null to
        /// match.
        /// </summary>
        private async Task<List<object>> SearchOperationRecords(OperationRecordConsumableSearchModel model, int clinicId)
        {
            var query = db.OperationRecords.AsNoTracking()
                .Include(s => s.OperationRecordReceipt)
                .Include(s => s.Operation)
                .Include(s => s.Patient)
                .Include(s => s.Doctor)
                .Include(s => s.OperationRecordDrug)
                .Include(s => s.OperationRecordConsumable)
                .ThenInclude(s => s.OperationRecordDrug)
                .ThenInclude(s => s.Drug)
                .Include(s => s.OperationRecordConsumable)
                .ThenInclude(s => s.OperationRecordDrug)
                .ThenInclude(s => s.DrugUnit)
                .ThenInclude(s => s.Unit)
                .Where(s => s.ClinicId == clinicId &&
                          (model.OperationList == null || model.OperationList.Contains(s.OperationId)) &&
                          (model.ClinicBranchList == null || model.ClinicBranchList.Contains(s.ClinicBranchId)) &&
                          (model.OperationCategoryList == null || (s.Operation.OperationCategoryId != null && model.OperationCategoryList.Contains((int)s.Operation.OperationCategoryId))) &&
                          (model.OperationDateFrom == null || s.OperationDate >= model.OperationDateFrom) &&
                          (model.OperationDateTo == null || s.OperationDate <= model.OperationDateTo) &&
                          (model.doctorId == null || s.DoctorId == model.doctorId) &&
                          (model.PatientId == null || s.PatientId == model.PatientId));

            // RecordSource 1 tags this shape for the client. A consumable whose Title is empty
            // falls back to its drug's name, or to an empty string when no drug is linked.
            // TotalPaid sums the record's receipts.
            var result = await query.Select(s => new
            {
                RecordSource = 1,
                SortDate = s.OperationDate,
                OperationRecord = new
                {
                    s.OperationDate,
                    s.OperationTime,
                    Operation = new { Name = s.Operation.Name, OperationId = s.Operation.OperationId },
                    Patient = new { PatientId = s.Patient.PatientId, FullName = s.Patient.FullName },
                    Doctor = new { DoctorId = s.Doctor.DoctorId, Name = s.Doctor.Name },
                    OperationRecordId = s.OperationRecordId,
                    Cost = s.Cost,
                    FinalTotal = s.FinalTotal,
                    TotalCost = s.TotalCost,
                    ItemDiscountPercentage = s.ItemDiscountPercentage,
                    IsPercentge = s.IsPercentge,
                    ItemDiscountValue = s.ItemDiscountValue,
                    Count = s.Count,
                    Discount = s.Discount,
                    Notes = s.Notes
                },
                Consumables = s.OperationRecordConsumable.Select(c => new
                {
                    OperationRecordConsumableId = c.OperationRecordConsumableId,
                    OperationRecordId = c.OperationRecordId,
                    Title = string.IsNullOrEmpty(c.Title) ? (c.OperationRecordDrug != null ? c.OperationRecordDrug.Drug.Name ?? string.Empty : string.Empty) : c.Title ?? string.Empty,
                    Price = c.Price,
                    Code = c.Code,
                    OperationRecordDrugId = c.OperationRecordDrugId,
                    OperationRecordDrug = c.OperationRecordDrug != null ? new
                    {
                        DrugId = c.OperationRecordDrug.DrugId,
                        DrugName = c.OperationRecordDrug.Drug.Name,
                        UnitName = c.OperationRecordDrug.DrugUnit.Unit.Name,
                        Notes = c.OperationRecordDrug.Notes,
                        ExpirationDate = c.OperationRecordDrug.ExpirationDate,
                        Count = c.OperationRecordDrug.Count
                    } : null
                }),
                TotalPaid = s.OperationRecordReceipt.Sum(s => s.Paid)
            }).ToListAsync();

            // Converting to object gives both searches the same return type, so Search can merge
            // them.
            return result.Cast<object>().ToList();
        }

        /// <summary>
        /// Sales bills are filtered by stock, but not by operation or category. ReleaseDate is the
        /// date used for both the date filter and the sort.
        /// </summary>
        private async Task<List<object>> SearchSalesBills(OperationRecordConsumableSearchModel model, int clinicId)
        {
            var query = db.SalesBills.AsNoTracking()
                .Include(s => s.Patient)
                .Include(s => s.Doctor)
                .Include(s => s.ClinicStock)
                .Include(s => s.SalesBillReceipt)
                .Include(s => s.SalesBillConsumable)
                .ThenInclude(c => c.SalesBillItem)
                .ThenInclude(i => i.Drug)
                .Include(s => s.SalesBillConsumable)
                .ThenInclude(c => c.SalesBillItem)
                .ThenInclude(i => i.DrugUnit)
                .ThenInclude(u => u.Unit)
                .Where(s => s.ClinicId == clinicId &&
                          (model.ClinicBranchList == null || model.ClinicBranchList.Contains(s.ClinicBranchId)) &&
                          (model.ClinicStockList == null || model.ClinicStockList.Contains(s.ClinicStockId)) &&
                          (model.OperationDateFrom == null || s.ReleaseDate >= model.OperationDateFrom) &&
                          (model.OperationDateTo == null || s.ReleaseDate <= model.OperationDateTo) &&
                          (model.doctorId == null || s.DoctorId == model.doctorId) &&
                          (model.PatientId == null || s.PatientId == model.PatientId));

            // NetTotal is recomputed from the bill's items as Count times (ItemPrice minus
            // ItemDiscount), for example 3 × (10 − 2) = 24, apart from the stored Total and
            // Discount. Doctor can be null, and Title falls back to the drug name as for operation
            // records.
            var result = await query.Select(s => new
            {
                RecordSource = 2,
                SortDate = s.ReleaseDate,
                SalesBill = new
                {
                    SalesBillId = s.SalesBillId,
                    Code = s.Code,
                    ReleaseDate = s.ReleaseDate,
                    Total = s.Total,
                    Discount = s.Discount,
                    NetTotal = s.SalesBillItem.Sum(i => i.Count * (i.ItemPrice - i.ItemDiscount)),
                    Notes = s.Notes,
                    IsPaid = s.IsPaid,
                    Patient = new
                    {
                        PatientId = s.Patient.PatientId,
                        FullName = s.Patient.FullName,
                        Code = s.Patient.Code
                    },
                    Doctor = s.Doctor == null ? null : new
                    {
                        DoctorId = s.Doctor.DoctorId,
                        Name = s.Doctor.Name
                    },
                    Stock = new
                    {
                        ClinicStockId = s.ClinicStock.ClinicStockId,
                        Name = s.ClinicStock.Name
                    }
                },
                Consumables = s.SalesBillConsumable.Select(c => new
                {
                    SalesBillConsumableId = c.SalesBillConsumableId,
                    SalesBillId = c.SalesBillId,
                    Title = string.IsNullOrEmpty(c.Title) ? (c.SalesBillItem != null ? c.SalesBillItem.Drug.Name ?? string.Empty : string.Empty) : c.Title ?? string.Empty,
                    Price = c.Price,
                    Code = c.Code,
                    SalesBillItemId = c.SalesBillItemId,
                    SalesBillItem = c.SalesBillItem != null ? new
                    {
                        DrugId = c.SalesBillItem.DrugId,
                        DrugName = c.SalesBillItem.Drug.Name,
                        UnitName = c.SalesBillItem.DrugUnit.Unit.Name,
                        Notes = c.SalesBillItem.Notes,
                        ExpirationDate = c.SalesBillItem.ExpirationDate,
                        Count = c.SalesBillItem.Count
                    } : null
                }),
                TotalPaid = s.SalesBillReceipt.Sum(r => r.Paid)
            }).ToListAsync();

            return result.Cast<object>().ToList();
        }

        /// <summary>
        /// Loads the record as tracked, without AsNoTracking, so that the price change is picked up
        /// by SaveChangesAsync.
        /// </summary>
        public async Task<bool> UpdatePrices(int operationRecordId)
        {
            try
            {
                var opRecord = await db.OperationRecords
                    .Include(s => s.OperationRecordConsumable)
                    .Include(s => s.OperationRecordDrug)
                        .ThenInclude(d => d.DrugUnit)
                    .FirstOrDefaultAsync(s => s.OperationRecordId == operationRecordId);

                // An unknown record id returns false.
                if (opRecord == null)
                    return false;

                // The cost is null when the record has no drugs or the drug has no unit. The first
                // drug's unit cost is used.
                var totalCost = opRecord.OperationRecordDrug.FirstOrDefault()?.DrugUnit?.Cost;

                var consumable = opRecord.OperationRecordConsumable.FirstOrDefault();
                // Only the first consumable is updated. The cost is cast to float to match the
                // Price field.
                if (consumable != null && totalCost != null)
                    consumable.Price = (float)totalCost;

                // The save runs even when nothing changed, and true is still returned in that
                // case.
                await db.SaveChangesAsync();
                return true;
            }
            catch (Exception ex)
            {
                await LogError(ex, operationRecordId);
                return false;
            }
        }
    }
}
