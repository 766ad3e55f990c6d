/*
 * Records and queries transfers of part of a patient bundle item's quantity to a receiving
 * patient, always scoped to one clinic. Insert and Edit share one flow inside a database
 * transaction: check the bundle and the user's branch, make sure the requested value fits what
 * remains of the item, fix the transfer date unless the user may change it, save through the base
 * service, then lock the patient bundle. Any exception rolls the transaction back, is logged and
 * turns into a null result. Search filters by patient and a whole-day date range, pages the rows
 * and derives remaining quantity and money per transfer.
 */
using AutoMapper;
using ClinicModel.PatientSection;
using ClinicModel.PatientSection.PatientBundleSection;
using ClinicService.ClinicUserSection;
using ClinicService.PatientSection.PatientBundleSection.Helper;
using Chronicle.Services;
using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Helpers;
using HealthyPlusCore.Models;
using HealthyPlusModel;
using HealthyPlusModel.BundleSection;
using HealthyPlusModel.PatientSection;
using HealthyPlusModel.PatientSection.PatientBundleSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace ClinicService.PatientSection.PatientBundleSection
{
    /// <summary>
    /// The base service supplies the context db, LogError and the generic Insert and Edit that the
    /// overrides here wrap with validation and locking.
    /// </summary>
    public class PatientBundleItemTransferService : BaseBusinessService<PatientBundleItemTransfer, PatientBundleItemTransferViewModel>, IPatientBundleItemTransferService
    {
        private readonly IClinicUserService _clinicUserService;
        private readonly IPatientBundleHelper _patientBundleHelper;

        public PatientBundleItemTransferService(
            HealthyPlusContext db,
            IExternalApiLoggingService externalLogService,
            IMapper mapper,
            IClinicUserService clinicUserService,
            IPatientBundleHelper patientBundleHelper,
            IErrorLoggingService errorLogger,
            IHttpContextAccessor httpContextAccessor)
          : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
            _clinicUserService = clinicUserService;
            _patientBundleHelper = patientBundleHelper;
        }

        /// <summary>
        /// Listing every transfer is blocked on purpose, so callers must go through
        /// GetByPatientBundelItemId or Search.
        /// </summary>
        public override Task<List<PatientBundleItemTransferViewModel>> GetAll(int clinicId, string clinicUserId)
        {
            throw new Exception("you're not allowed to call this function");
        }

        /// <summary>
        /// This three-argument lookup is also blocked, while Edit reads the stored row through a
        /// two-argument GetById overload.
        /// </summary>
        public override Task<PatientBundleItemTransferViewModel> GetById(int id, int clinicId, string clinicUserId)
        {
            throw new Exception("you're not allowed to call this function");
        }

        /// <summary>
        /// Returns a list of anonymous rows typed as object for one patient bundle and bundle item,
        /// with FullName taken from the receiving patient; a failure is logged and gives null
        /// rather than an empty list.
        /// </summary>
        public async Task<object> GetByPatientBundelItemId(int patientBundelId, int bundleItemId, int clinicId, string clinicUserId)
        {
            try
            {
                return await db.PatientBundleItemTransfers
                   .Include(s => s.Patient)
                   .Where(z => z.PatientBundleId == patientBundelId && z.ClinicId == clinicId && z.BundleItemId == bundleItemId)
                   .Select(s => new
                   {
                       Code = s.Code,                      
                       PatientBundleItemTransferId = s.PatientBundleItemTransferId,
                       PatientBundleId = s.PatientBundleId,
                       BundleItemId = s.BundleItemId,                      
                       PatientId = s.PatientId,
                       TransferValue = s.TransferValue,
                       TransferDate = s.TransferDate,
                       IsLock = s.IsLock,
                       IsConsumed = s.IsConsumed,
                       Notes = s.Notes,
                       FullName = s.Patient.FullName
                   })
                    .AsNoTracking()
                    .ToListAsync();
            }
            catch (Exception ex)
            {
                await LogError(ex, patientBundelId);
                return null;
            }
        }

        public override async Task<PatientBundleItemTransferViewModel> Insert(PatientBundleItemTransferViewModel model, int clinicId, string clinicUserId)
        {
            // The transaction is opened before validation so the new row and the bundle lock are
            // committed or discarded together.
            var transaction = db.Database.BeginTransaction();
            try
            {
                //check if Paient Bundle Found or not
                await _patientBundleHelper.CheckPatientBundleItem(model.PatientBundleId, clinicId);

                //check ClinicUser
                await CheckClinicUserClinicBranch(model.ClinicBranchId, clinicUserId);

                // Validate transfer value
                await ValidateTransferValue(model.PatientBundleId, model.BundleItemId, model.TransferValue, null, clinicId);

                // Without the ChangeDate permission, any date sent by the client is replaced with
                // the current UTC time.
                var tranferPermission = await _clinicUserService.CheckPermission(clinicUserId, clinicId, PartTypeEnum.PatientBundleItemTransfer, PermissionTypeEnum.ChangeDate);
                if (!tranferPermission)
                {
                    model.TransferDate = DateTime.UtcNow;
                }


                // A null from the base insert is turned into an exception so that the rollback
                // path runs instead of committing.
                var result = await base.Insert(model, clinicId, clinicUserId)
                ?? throw new Exception("Errro in base Insert of PatientBundleItemTransfer");

                // Once a transfer exists, the patient bundle is marked locked in the same
                // transaction; a bundle that isn't found is skipped without error.
                var patientBundele = await db.PatientBundles.FirstOrDefaultAsync(x => x.PatientBundleId == model.PatientBundleId && x.ClinicId == clinicId);

                if (patientBundele != null)
                {
                    patientBundele.IsLock = true;
                    await db.SaveChangesAsync();
                }

                await transaction.CommitAsync();
                return result;
            }
            catch (Exception ex)
            {
                // Validation failures also end here, so the caller gets null with no reason, and
                // only the log holds the cause.
                await transaction.RollbackAsync();
                await LogError(ex, model);
                return null;
            }
            finally
            {
                transaction?.Dispose();
            }
        }



        public override async Task<PatientBundleItemTransferViewModel> Edit(PatientBundleItemTransferViewModel model, int clinicId, string clinicUserId)
        {
            // An edit without an id returns null before any transaction is opened.
            if (!model.PatientBundleItemTransferId.HasValue) { return null; }

            var transaction = db.Database.BeginTransaction();
            try
            {
                //check if Paient Bundle Found or not
                await _patientBundleHelper.CheckPatientBundleItem(model.PatientBundleId, clinicId);

                //check ClinicUser
                await CheckClinicUserClinicBranch(model.ClinicBranchId, clinicUserId);

                // Validate transfer value
                await ValidateTransferValue(model.PatientBundleId, model.BundleItemId, model.TransferValue, model.PatientBundleItemTransferId, clinicId);

                var tranferPermission = await _clinicUserService.CheckPermission(clinicUserId, clinicId, PartTypeEnum.PatientBundleItemTransfer, PermissionTypeEnum.ChangeDate);
                if (!tranferPermission)
                {
                    // Without the date permission, the stored date is kept, and a missing row
                    // throws so the edit rolls back.
                    var old = await GetById(model.PatientBundleItemTransferId.Value, clinicId) ?? throw new Exception("PatientBundleItemTransfer Not Found");

                    model.TransferDate = old.TransferDate;
                }

                var result = await base.Edit(model, clinicId, clinicUserId)
                ?? throw new Exception("Error in base Edit of PatientBundleItemTransfer");

                // The bundle is locked again on every successful edit, as in Insert.
                var patientBundele = await db.PatientBundles.FirstOrDefaultAsync(x => x.PatientBundleId == model.PatientBundleId && x.ClinicId == clinicId);

                if (patientBundele != null)
                {
                    patientBundele.IsLock = true;
                    await db.SaveChangesAsync();
                }

                await transaction.CommitAsync();
                return result;
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                await LogError(ex, model);
                return null;
            }
            finally
            {
                transaction?.Dispose();
            }
        }

        public async Task<SearchResponseViewModel> Search(PatientBundleItemTransferSearchModel model, int clinicId, string clinicUserId)
        {
            try
            {
                // Both bounds are widened to whole days, so a FromDate at 14:30 starts at 00:00:00
                // and the ToDate day runs to 23:59:59.
                model.FromDate = model.FromDate.ChangeTime(0, 0, 0, 0);
                model.ToDate = model.ToDate.ChangeTime(23, 59, 59, 0);

                // The query is only composed here and runs three times below: for the count, the
                // page and the patient total.
                var data = db.PatientBundleItemTransfers
                      .Include(s => s.ClinicBranch)
                      .Include(s => s.Patient)
                      .Include(s => s.PatientBundleItemTransferConsuming)
                      .Include(s => s.PatientBundle)
                         .ThenInclude(s => s.Patient)
                      .Include(s => s.PatientBundle)
                         .ThenInclude(s => s.Bundle)
                      .Include(s => s.BundleItem)
                         .ThenInclude(s => s.Operation)
                      .Where(s => s.ClinicId == clinicId
                              && (model.PatientId == null || s.PatientId == model.PatientId)
                              && ((model.FromDate == null || s.TransferDate >= model.FromDate))
                              && ((model.ToDate == null || s.TransferDate <= model.ToDate)));

                var list = new SearchResponseViewModel();
                // Total counts every matching row before Skip and Take, so paging controls can use
                // it.
                list.Total = await data.CountAsync();

                // Remaining is TransferValue minus the summed consumings, and RemainingMoney
                // multiplies that by the item price, so a transfer of 5 with 2 consumed at price
                // 100 gives 3 and 300; ExpirationDate adds the bundle's validity months to the
                // purchase date and is null when no validity is set.
                list.Data = await data
                    .Select(s => new
                    {
                        Code = s.Code,
                        PatientBundleItemTransferId = s.PatientBundleItemTransferId,
                        PatientBundleId = s.PatientBundleId,
                        BundleItemId = s.BundleItemId,
                        BundleItem = new
                        {
                            s.BundleItem.Count,
                            s.BundleItem.Price,
                        },
                        TransferValue = s.TransferValue,
                        TransferDate = s.TransferDate,
                        ExpirationDate = s.PatientBundle.Bundle.PackageValidityByMonth == null ? null as DateTime? : s.PatientBundle.PurchaseDate.AddMonths((int)s.PatientBundle.Bundle.PackageValidityByMonth),
                        IsLock = s.IsLock,
                        IsConsumed = s.IsConsumed,
                        Notes = s.Notes,
                        ClinicBranch = s.ClinicBranch.Name,
                        FromPatient = new { PatientId = s.PatientBundle.Patient.PatientId, FullName = s.PatientBundle.Patient.FullName, Code = s.PatientBundle.Patient.Code },
                        ToPatient = new { PatientId = s.PatientId, FullName = s.Patient.FullName, Code = s.Patient.Code },
                        Operation = new { Name = s.BundleItem.Operation.Name, OperationId = s.BundleItem.OperationId },

                        TotalConsuming = s.PatientBundleItemTransferConsuming.Sum(c => c.Consuming),
                        Remaining = s.TransferValue - s.PatientBundleItemTransferConsuming.Sum(c => c.Consuming),
                        RemainingMoney = (s.TransferValue - s.PatientBundleItemTransferConsuming.Sum(c => c.Consuming)) * s.BundleItem.Price
                    })
                    .Skip(model.Skip)
                    .Take(model.Take)
                    .ToListAsync();

                // The money total is filled only when a patient filter is given, and it sums over
                // all matching rows, not just the current page.
                list.SearchTotal = model.PatientId == null ? null : new
                {
                    TotalRemaining = await data
                    .SumAsync(s => ((s.TransferValue - s.PatientBundleItemTransferConsuming.Sum(c => c.Consuming)) * s.BundleItem.Price))
                };

                return list;
            }
            catch (Exception ex)
            {
                await LogError(ex, model);
                return null;
            }
        }

        /// <summary>
        /// Allows a transfer only up to what remains of the item: its Count minus consumings
        /// recorded on the source patient bundle minus the other transfers. With Count 10, consumed
        /// 4 and transfers 3, a value of 3 passes and 3.5 throws, because equality is allowed.
        /// </summary>
        private async Task ValidateTransferValue(int patientBundleId, int bundleItemId, double transferValue, int? excludeTransferId, int clinicId)
        {
            // The item is looked up within the clinic, and an unknown id throws before any sums
            // are taken.
            var bundleItem = await db.BundleItems
                .FirstOrDefaultAsync(a => a.ClinicId == clinicId && a.BundleItemId == bundleItemId)
                ?? throw new Exception($"Bundle Item with Id {bundleItemId} Not Found");

            var totalConsuming = await db.PatientBundleConsumings
                .Where(x => x.BundleItemId == bundleItemId && x.PatientBundleId == patientBundleId && x.ClinicId == clinicId)
                .SumAsync(a => a.Consuming);

            IQueryable<PatientBundleItemTransfer> query = db.PatientBundleItemTransfers
                .Where(x => x.BundleItemId == bundleItemId && x.PatientBundleId == patientBundleId && x.ClinicId == clinicId);

            // Only Edit supplies an id here, so Insert counts every existing transfer of this
            // item.
            if (excludeTransferId.HasValue)
            {
                query = query.Where(x => x.PatientBundleItemTransferId != excludeTransferId.Value);
            }

            var totalTransfer = await query.SumAsync(a => a.TransferValue);

            // The result can be negative when earlier consumings and transfers already exceed
            // Count, and then every positive value is rejected.
            var remainingToTransfer = bundleItem.Count - totalConsuming - totalTransfer;

            if (transferValue > remainingToTransfer)
            {
                throw new Exception("You have reached the maximum limit in Patient Bundle Item Transfer");
            }
        }
    }
}
