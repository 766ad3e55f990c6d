/*
 * Handles a clinic's operation records, the billed procedures done for a patient, covering lookup,
 * insertion, editing and paged search. Inserts and edits each run inside one database transaction:
 * the insert helper builds new records, and Edit coordinates the base property copy,
 * bundle-consumption updates, drugs, devices, doctor ratios, company normalisation and company
 * money sync. Search builds its filter through the search helper, counts, pages, then patches
 * bundle usage lists before shaping each record into an anonymous object. The class is partial, so
 * BuildSearchItem can call BuildBundleInfo from another part of it.
 */
using AutoMapper;
using Chronicle.Services;
using ClinicModel.DeviceSection;
using ClinicModel.OperationRecordSection;
using ClinicModel.PatientSection;
using ClinicService.ClinicUserSection;
using ClinicService.LoyaltySection;
using ClinicService.MedicalStaffSection;
using ClinicService.OperationRecordSection.Helper;
using ClinicService.PatientSection.PatientBundleSection.Helper;
using ClinicService.OperationSection;
using ClinicService.PatientSection.Lookup;
using ClinicService.DeviceSection;
using ClinicService.DrugSection;
using ClinicService.DrugSection.Helper;
using HealthyPlusCommonHelper;
using HealthyPlusCommonHelper.HealthyPlusFile.Services;
using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Models;
using HealthyPlusModel;
using HealthyPlusModel.DeviceSection;
using HealthyPlusModel.OperationRecordSection;
using HealthyPlusModel.PatientSection;
using HealthyPlusModel.PatientSection.PatientBundleSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using QuestPDF.Fluent;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ClinicService.OperationRecordSection
{
     public partial class OperationRecordService : BaseBusinessService<OperationRecord, OperationRecordViewModel>, IOperationRecordService
     {
          /// <summary>
          /// Builds the filtered query and its includes for Search; the ordering and paging are
          /// applied here, not in the helper.
          /// </summary>
          private readonly IOperationRecordSearchHelper _searchHelper;
          private readonly IDoctorOperationRatioService _doctorOperationRatioSer;
          private readonly IClinicUserService _clinicUserSer;
          /// <summary>
          /// Creates records for Insert and InsertList, and also supplies the discount check and
          /// company normalisation used by Edit.
          /// </summary>
          private readonly IOperationRecordInsertHelper _insertHelper;
          /// <summary>
          /// Updates the linked bundle consumption, drugs and devices of an existing record during
          /// Edit.
          /// </summary>
          private readonly IOperationRecordEditHelper _editHelper;
          private readonly IDrugHelper _drugHelper;
          private readonly IPatientBundleHelper _patientBundleHelper;
          private readonly IClinicUserService _clinicUserService;
          private readonly IFileHelper _fileHelper;
          private readonly IReturnedOperationRecordReceiptService _returnedReceiptService;
          private readonly ILoyaltyService _loyaltyService;
          /// <summary>
          /// Pushes a saved record's money effect to the company side; Edit calls it only after
          /// SaveChangesAsync, inside the open transaction.
          /// </summary>
          private readonly ICompanyMoneyTransactionSyncHelper _companyMoneyTransactionSyncHelper;

          /// <summary>
          /// Every dependency comes from the container; the database context, mapper, loggers and
          /// HTTP accessor pass to the base service.
          /// </summary>
          public OperationRecordService(HealthyPlusContext db, IExternalApiLoggingService externalLogService,
               IOperationRecordSearchHelper searchHelper, IMapper mapper,
               IDoctorOperationRatioService doctorOperationRatioSer, IClinicUserService clinicUserSer, IOperationRecordInsertHelper insertHelper, IOperationRecordEditHelper editHelper, IDrugHelper drugHelper, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor, IPatientBundleHelper patientBundleHelper, IClinicUserService clinicUserService, IFileHelper fileHelper, IReturnedOperationRecordReceiptService returnedReceiptService,ILoyaltyService loyaltyService, ICompanyMoneyTransactionSyncHelper companyMoneyTransactionSyncHelper)
              : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
          {
               _searchHelper = searchHelper;
               _doctorOperationRatioSer = doctorOperationRatioSer;
               _clinicUserSer = clinicUserSer;
               _insertHelper = insertHelper;
               _editHelper = editHelper;
               _drugHelper = drugHelper;
               _patientBundleHelper = patientBundleHelper;
               _clinicUserService = clinicUserService;
               _fileHelper = fileHelper;
               _returnedReceiptService = returnedReceiptService;
               _loyaltyService = loyaltyService;
               _companyMoneyTransactionSyncHelper = companyMoneyTransactionSyncHelper;
          }
          /// <summary>
          /// Wraps GetViewModelById so that a missing or other-clinic record raises an exception
          /// instead of returning null; Insert and Edit both finish by calling it to return the
          /// fresh view model.
          /// </summary>
          public override async Task<OperationRecordViewModel> GetById(int id, int clinicId, string clinicUserId)
          {
               var operationRecord = await GetViewModelById(id, clinicId);
               if (operationRecord == null)
               {
                    throw new Exception("Operation Record Not Found");
               }

               return operationRecord;
          }
          /// <summary>
          /// Unpaged listing of every record is blocked here; callers must use Search, which always
          /// pages with Skip and Take.
          /// </summary>
          public override Task<List<OperationRecordViewModel>> GetAll(int clinicId, string clinicUserId)
          {
               throw new Exception("you're not allowed to call this function");
          }
          /// <summary>
          /// Inserts all items in one transaction, so one failing item rolls back every item before
          /// it. An empty list commits nothing and still returns true.
          /// </summary>
          public async Task<bool> InsertList(List<OperationRecordViewModel> list, int clinicId, string clinicUserId)
          {
               var transaction = db.Database.BeginTransaction();
               try
               {
                    foreach (var item in list)
                    {
                         await _insertHelper.InsertCore(item, clinicId, clinicUserId);
                    }
                    await transaction.CommitAsync();
                    return true;
               }
               catch (Exception ex)
               {
                    await transaction.RollbackAsync();
                    await LogError(ex, list);
                    // The error is logged with the whole input list, then rethrown so the caller
                    // sees the failure.
                    throw;
               }
               finally
               {
                    transaction?.Dispose();
               }
          }
          /// <summary>
          /// The record is created and committed first, then read back through GetById, so the
          /// returned model carries its database id and loaded relations.
          /// </summary>
          public override async Task<OperationRecordViewModel> Insert(OperationRecordViewModel model, int clinicId, string clinicUserId)
          {
               var transaction = db.Database.BeginTransaction();
               try
               {
                    // InsertCore returns the created entity; its OperationRecordId is only used
                    // after the commit succeeds.
                    var operation = await _insertHelper.InsertCore(model, clinicId, clinicUserId);
                    await transaction.CommitAsync();
                    return await GetById(operation.OperationRecordId, clinicId, clinicUserId);
               }
               catch (Exception ex)
               {
                    await transaction.RollbackAsync();
                    await LogError(ex, model);
                    throw;
               }
               finally
               {
                    transaction?.Dispose();
               }
          }
          /// <summary>
          /// A model without an id returns null before any transaction opens. Unlike Insert, every
          /// later failure is logged and turned into a null result rather than rethrown, so callers
          /// must check for null.
          /// </summary>
          public override async Task<OperationRecordViewModel> Edit(OperationRecordViewModel model, int clinicId, string clinicUserId)
          {
               if (!model.OperationRecordId.HasValue)
               {
                    return null;
               }

               var transaction = db.Database.BeginTransaction();
               try
               {
                    // Loads the stored record before any change, so access and date checks below
                    // compare against saved values, not the incoming model.
                    var operationRecord = await GetById(model.OperationRecordId.Value, clinicId);

                    var data = operationRecord ?? throw new Exception("Operation Record Not Found");

                    // Access is checked against the doctor already on the stored record, so a user
                    // cannot edit another doctor's record even by sending a different DoctorId.
                    if (!await _clinicUserSer.ValidateDoctorAccessAsync(clinicUserId, clinicId, data.DoctorId))
                    {
                         throw new Exception("Doctor access denied");
                    }

                    // A user tied to one doctor always has that doctor written into the model,
                    // whatever DoctorId was sent.
                    var restrictedDoctorId = await _clinicUserSer.GetRestrictedDoctorIdAsync(clinicUserId);
                    if (restrictedDoctorId.HasValue)
                    {
                         model.DoctorId = restrictedDoctorId.Value;
                    }

                    await _insertHelper.CheckDiscount(model, clinicId, clinicUserId);

                    await CheckClinicUserClinicBranch(model.ClinicBranchId, clinicUserId);


                    // These names are excluded from the generic property copy in base.Edit; drugs
                    // and devices are handled by the edit helper later, and the patient, payment
                    // state and links are kept as stored.
                    skipedProperty.AddRange(new List<string> { "OperationRecordDrug", "OperationRecordDrug_Delete", "DeviceLaserCount", "IsPaid", "Consumables", "PatientBundleConsuming", "PatientId", "PatientBundleItemTransferConsuming", "BookingOperationId", "LinkedBooking", "DeviceTypeId" });

                    // If the record used a patient bundle, its OperationId is also frozen and the
                    // bundle usage is adjusted by the edit helper before the base copy runs.
                    var PatientBundleConsuming = await db.PatientBundleConsumings.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.OperationRecordId == model.OperationRecordId);
                    if (PatientBundleConsuming != null)
                    {
                         skipedProperty.AddRange(new List<string> { "OperationId" });
                         await _editHelper.EditPatientBundleConsuming(model, PatientBundleConsuming, clinicId, clinicUserId);
                    }

                    // The same freeze and adjustment apply when the record consumed an item
                    // transferred from another bundle; both checks can match, which only adds
                    // OperationId to the skip list twice.
                    var PatientBundleItemTransferConsuming = await db.PatientBundleItemTransferConsumings.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.OperationRecordId == model.OperationRecordId);
                    if (PatientBundleItemTransferConsuming != null)
                    {
                         
                         skipedProperty.AddRange(new List<string> { "OperationId" });
                         await _editHelper.EditPatientBundleItemTransferConsuming(model, PatientBundleItemTransferConsuming, clinicId, clinicUserId);
                    }

                    // Without the date and time permission, the stored date and time overwrite the
                    // sent ones, so the change is silently dropped rather than rejected.
                    if (!await _clinicUserSer.CheckPermission(clinicUserId, clinicId, PartTypeEnum.OperationRecord, PermissionTypeEnum.UpdateDateTime))
                    {
                         model.OperationDate = data.OperationDate;
                         model.OperationTime = data.OperationTime;
                    }

                    // The base copy must succeed before drugs, devices and doctor ratios are
                    // updated, because those steps read the record as just edited.
                    if (await base.Edit(model, clinicId, clinicUserId) == null)
                    {
                         throw new Exception("Error in Base Edit of Operation Record");
                    }

                    await _editHelper.EditOperationRecordDrug(model, data.OperationRecordId, clinicId, clinicUserId);

                    await _editHelper.EditDevice(model, data.OperationRecordId, clinicId, clinicUserId);

                    // Doctor ratios are recalculated after the cost and doctor fields have been
                    // updated by the base edit.
                    await _doctorOperationRatioSer.UpdateDoctorRatio(data.OperationRecordId, clinicId, clinicUserId);

                    // The chosen operation is marked locked once it is used by a record; the flag
                    // is written by the SaveChangesAsync below.
                    var operationToLock = await db.Operations.FirstOrDefaultAsync(s => s.OperationId == model.OperationId);
                    if (operationToLock != null)
                    {
                         operationToLock.IsLock = true;
                    }

                    // FirstAsync throws if the record is gone, which lands in the catch block and
                    // rolls everything back.
                    var operationRecordForSync = await db.OperationRecords
                        .FirstAsync(s => s.OperationRecordId == data.OperationRecordId && s.ClinicId == clinicId);

                    // The incoming company is set on the tracked entity and then normalised by the
                    // insert helper, so the saved company follows the same rules as on insert.
                    operationRecordForSync.CompanyId = model.CompanyId;
                    await _insertHelper.NormalizeOperationRecordCompanyAsync(operationRecordForSync, clinicId);

                    // Saves the lock flag and company change before the money sync runs; all of it
                    // stays inside the transaction, so a later failure still undoes it.
                    await db.SaveChangesAsync();

                    await _companyMoneyTransactionSyncHelper.SyncFromOperationRecordAsync(
                         operationRecordForSync,
                         clinicId,
                         clinicUserId);

                    await transaction.CommitAsync();

                    // Reads the record again after commit so the caller gets the updated view
                    // model.
                    return await GetById(data.OperationRecordId, clinicId, clinicUserId);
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
          /// <summary>
          /// Returns one page of records with the count of all records matching the filter, shaped
          /// for display rather than as view models.
          /// </summary>
          public async Task<SearchResponseViewModel> Search(OperationRecordSearchModel model, int clinicId, string clinicUserId)
          {
               try
               {
                    var filterQuery = await _searchHelper.GenerateFilterQurey(model, clinicId, clinicUserId);

                    // Counted before ordering and paging, so Total is the full match count; for
                    // example 57 matches with Skip 50 and Take 10 return Total 57 and 7 items.
                    var total = await filterQuery.CountAsync();

                    // Newest operation date first, with creation date breaking ties between
                    // records of the same day. The split query keeps the many includes from
                    // multiplying rows, and no tracking keeps the loaded graph out of the context.
                    var records = await _searchHelper.ApplyIncludes(filterQuery)
                        .OrderByDescending(s => s.OperationDate)
                        .ThenByDescending(s => s.CreatedDate)
                        .Skip(model.Skip)
                        .Take(model.Take)
                        .AsSplitQuery()
                        .AsNoTracking()
                        .ToListAsync();

                    // A no-tracking include can't load a bundle's usages back from one usage, so
                    // they are read here, for the bundle info to count every record's usage.
                    var bundleIds = records.Where(r => r.PatientBundleConsuming != null).Select(r => r.PatientBundleConsuming.PatientBundleId).ToList();
                    // Reads every usage of each bundle on the page in one query, rather than one
                    // query per bundle.
                    var bundleUses = await db.PatientBundleConsumings.Where(c => bundleIds.Contains(c.PatientBundleId)).AsNoTracking().ToListAsync();
                    // Each bundle reached through a record gets the full list of its usages,
                    // replacing whatever the include loaded, so bundle totals cover usages by
                    // records outside this page.
                    foreach (var pb in records.Select(r => r.PatientBundleConsuming?.PatientBundle).Where(pb => pb != null))
                         pb.PatientBundleConsuming = bundleUses.Where(c => c.PatientBundleId == pb.PatientBundleId).ToList();

                    // Checked once per search; without this permission every item's UserDetails is
                    // null.
                    var showUser = await _clinicUserSer.CheckPermission(clinicUserId, clinicId, PartTypeEnum.OperationRecord, PermissionTypeEnum.SeeUserAndTime);

                    // Every optional collection is swapped for an empty list before summing or
                    // projecting, so a record without receipts gives Paid 0 and an empty Receipts
                    // list. A consumable's title falls back to its drug's name, then to an empty
                    // string.
                    object BuildSearchItem(OperationRecord op) => new
                    {
                         op.OperationRecordId,
                         op.OperationDate,
                         op.OperationTime,
                         op.EndDate,
                         op.Notes,
                         op.Cost,
                         op.Discount,
                         op.TotalCost,
                         op.FinalTotal,
                         op.ItemDiscountPercentage,
                         op.ItemDiscountValue,
                         op.IsPercentge,
                         op.OperationRecordDiscountReasonId,
                         op.Code,
                         op.IsPaid,
                         op.IsReturned,
                         op.IsDoctorCase,
                         op.DoctorCost,
                         op.Count,
                         UserDetails = showUser ? new
                         {
                              op.CreatedDate,
                              Created = op.Created?.Name,
                              op.ModifiedDate,
                              Modified = op.Modified?.Name
                         } : null,
                         ClinicBranch = new
                         {
                              op.ClinicBranchId,
                              BranchName = op.ClinicBranch?.Name,
                         },

                         Doctor = new
                         {
                              op.DoctorId,
                              Name = op.Doctor?.Name
                         },

                         Patient = new
                         {
                              op.PatientId,
                              op.Patient?.FullName,
                              op.Patient?.Code
                         },

                         Nurse = op.Nurse == null ? null : new
                         {
                              op.NurseId,
                              op.Nurse.Name
                         },

                         Operation = op.Operation == null ? null : new
                         {
                              op.Operation.Name,
                              op.Operation.Cost,
                              op.OperationId,
                              OperationCategory = op.Operation.OperationCategory == null ? null : new
                              {
                                   op.Operation.OperationCategoryId,
                                   op.Operation.OperationCategory.Name
                              },
                              op.Operation.RelatedToTime
                         },

                         Device = op.Device == null ? null : new
                         {
                              op.DeviceId,
                              op.Device.Name,
                              op.Device.DeviceTypeId
                         },
                         Paid = (op.OperationRecordReceipt ?? new List<OperationRecordReceipt>()).Sum(s => s.Paid),
                         ConsumablesCost = (op.OperationRecordConsumable ?? new List<OperationRecordConsumable>()).Sum(s => s.Price),
                         Receipts = (op.OperationRecordReceipt ?? new List<OperationRecordReceipt>())
                              .Select(r => new
                              {
                                   r.OperationRecordReceiptId,
                                   r.PatientMoneyTransactionId,
                                   r.PatientMoneyPackageId,
                                   r.PatientBundleId,
                                   r.PatientBundleItemTransferId,
                                   r.ConvertBundleMoneyToCash,
                                   r.Paid
                              }),
                         PatientFiles = (op.PatientFile ?? new List<PatientFile>())
                              .Select(s => new
                              {
                                   s.Name,
                                   s.PatientFileId,
                                   s.Code
                              }),
                         Drugs = (op.OperationRecordDrug ?? new List<OperationRecordDrug>())
                              .Select(d => new
                              {
                                   d.OperationRecordDrugId,
                                   d.DrugId,
                                   d.DrugUnitId,
                                   d.ClinicStockId,
                                   d.Count,
                                   d.Notes,
                                   DrugName = d.Drug?.Name,
                                   UnitName = d.DrugUnit?.Unit?.Name,
                                   d.Code,
                                   d.ExpirationDate,
                                   d.ClinicStock?.Name,
                                   ClinicStockCode = d.ClinicStock?.Code
                              }),
                         Consumables = (op.OperationRecordConsumable ?? new List<OperationRecordConsumable>())
                              .Select(c => new
                              {
                                   c.OperationRecordConsumableId,
                                   c.Code,
                                   Title = !string.IsNullOrEmpty(c.Title) ? c.Title : c.OperationRecordDrug?.Drug?.Name ?? string.Empty,
                                   c.Price,
                                   c.OperationRecordDrugId,
                                   CountFromDrug = c.OperationRecordDrug?.Count,
                                   UnitName = c.OperationRecordDrug?.DrugUnit?.Unit?.Name,
                                   c.OperationRecordDrug?.Notes
                              }),
                         LaserCount = (op.DeviceLaser ?? new List<DeviceLaser>()).Sum(s => s.PlusesOut),
                         op.BookingOperation?.BookingId,
                         BundleInfo = BuildBundleInfo(op)
                    };

                    // Receipts, files, drugs and consumables stay deferred LINQ sequences inside
                    // each item; they run over the already loaded lists when the response is
                    // serialised.
                    var searchRecords = records.Select(BuildSearchItem).ToList();

                    return new SearchResponseViewModel
                    {
                         Total = total,
                         Data = searchRecords
                    };
               }
               catch (Exception ex)
               {
                    // Search logs the failing search model and rethrows, unlike Edit, which
                    // returns null.
                    await LogError(ex, model);
                    throw;
               }
          }


          /// <summary>
          /// Net money paid into a bundle: cash and card payments, plus amounts paid from patient
          /// packages, minus money returned. For example 100 cash and 50 card, 30 from a package
          /// and 20 returned give 160. A missing collection counts as zero.
          /// </summary>
          private static double GetBundleTotalPayments(PatientBundle bundle)
          {
               return (bundle.PatientBundlePayment ?? new List<PatientBundlePayment>()).Sum(p => p.PayCash + p.PayVisa)
                    + (bundle.PatientBundlePatientPackage ?? new List<PatientBundlePatientPackage>()).Sum(p => p.Paid)
                    - (bundle.ReturnedPatientBundle ?? new List<ReturnedPatientBundle>()).Sum(r => r.Money);
          }


     }
}
