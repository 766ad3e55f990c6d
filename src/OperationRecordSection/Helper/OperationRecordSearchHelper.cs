/*
 * Builds Entity Framework queries over one clinic's operation records. GenerateFilterQurey first
 * rewrites the search model from the caller's permission and doctor restriction, then turns every
 * set criterion into a single Where clause. GenerateQurey builds on that by eager-loading related
 * data and sorting newest first. The search model is changed in place, so the caller sees the
 * adjusted dates and doctor afterwards. Queries are returned unexecuted and untracked, so the
 * caller decides when and how to run them.
 */
using AutoMapper;
using Chronicle.Services;
using ClinicModel.OperationRecordSection;
using ClinicService.ClinicUserSection;
using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Helpers;
using HealthyPlusModel;
using HealthyPlusModel.BundleSection;
using HealthyPlusModel.BookingSection;
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.ClinicUserSection;
using HealthyPlusModel.DeviceSection;
using HealthyPlusModel.DrugSection;
using HealthyPlusModel.MedicalStaffSection;
using HealthyPlusModel.OperationRecordSection;
using HealthyPlusModel.OperationSection;
using HealthyPlusModel.PatientSection;
using HealthyPlusModel.PatientSection.PatientBundleSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace ClinicService.OperationRecordSection.Helper
{
    public class OperationRecordSearchHelper : BaseService,
        IOperationRecordSearchHelper
    {
        /// <summary>
        /// Read only by PrepareSearchModel, for the permission check and the restricted doctor
        /// lookup.
        /// </summary>
        IClinicUserService clinicUserService;

        public OperationRecordSearchHelper(HealthyPlusContext context, IExternalApiLoggingService externalLogService,
            IMapper mapper, IClinicUserService clinicUserSer,
            IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor) : base(context,
            externalLogService, mapper, errorLogger, httpContextAccessor)
        {
            this.clinicUserService = clinicUserSer;
        }

        public async Task<IQueryable<OperationRecord>> GenerateQurey(
            OperationRecordSearchModel model, int clinicId, string clinicUserId)
        {
            var query = await GenerateFilterQurey(model, clinicId, clinicUserId);
            // The CreatedDate sort breaks ties between records sharing the same OperationDate,
            // giving a stable newest-first order.
            query = ApplyIncludes(query).OrderByDescending(s => s.OperationDate)
                .ThenByDescending(s => s.CreatedDate);
            // Split queries load each included collection with its own SQL statement instead of
            // one large join, so the many collection includes do not multiply rows.
            return query.AsSplitQuery().AsNoTracking();
        }

        /// <summary>
        /// Returns only the filtered records, with no includes and no ordering; GenerateQurey uses
        /// this as its starting point.
        /// </summary>
        public async Task<IQueryable<OperationRecord>> GenerateFilterQurey(
            OperationRecordSearchModel model, int clinicId, string clinicUserId)
        {
            // Must run before ApplyFilters, because the filter reads the dates and DoctorId set
            // here.
            await PrepareSearchModel(model, clinicId, clinicUserId);
            var query = ApplyFilters(model, clinicId);
            return query.AsNoTracking();
        }

        public IQueryable<OperationRecord> ApplyIncludes(
            IQueryable<OperationRecord> query)
        {
            // A navigation such as OperationRecordDrug is named in several Include calls so that
            // each ThenInclude chain can reach a different branch (stock, drug, unit); EF Core
            // merges the repeated navigation into one load.
            var treatmentPackageWithPayment = query
                .Include(s => s.ClinicBranch)
                .Include(s => s.BookingOperation)
                .Include(s => s.Doctor)
                .Include(s => s.Nurse)
                .Include(s => s.Patient)
                .Include(s => s.Operation).ThenInclude(s => s.OperationCategory)
                .Include(s => s.Device)

                .Include(s => s.Created)
                .Include(s => s.Modified)

                .Include(s => s.DeviceLaser)
                .Include(s => s.PatientFile)
                .Include(s => s.OperationRecordDrug).ThenInclude(s => s.ClinicStock)
                .Include(s => s.OperationRecordDrug).ThenInclude(d => d.Drug)
                .Include(s => s.OperationRecordDrug).ThenInclude(d => d.DrugUnit).ThenInclude(u => u.Unit)
                .Include(s => s.OperationRecordReceipt)
                .Include(s => s.OperationRecordConsumable)
                    .ThenInclude(c => c.OperationRecordDrug).ThenInclude(d => d.Drug)
                .Include(s => s.OperationRecordConsumable).ThenInclude(c => c.OperationRecordDrug).ThenInclude(d => d.DrugUnit).ThenInclude(u => u.Unit)
                .Include(s => s.PatientBundleConsuming).ThenInclude(c => c.PatientBundle).ThenInclude(b => b.Bundle)
                .Include(s => s.PatientBundleConsuming).ThenInclude(c => c.PatientBundle).ThenInclude(b => b.PatientBundlePayment);


            // Bundles are reached by two routes: directly through PatientBundleConsuming, and
            // through item transfers via PatientBundleItemTransferConsuming. Each route loads the
            // bundle's payments, packages and returns separately.
            return treatmentPackageWithPayment

                #region Bundle
                .Include(s => s.PatientBundleConsuming).ThenInclude(c => c.PatientBundle).ThenInclude(b => b.PatientBundlePatientPackage)
                .Include(s => s.PatientBundleConsuming).ThenInclude(c => c.PatientBundle).ThenInclude(b => b.ReturnedPatientBundle)
                .Include(s => s.PatientBundleConsuming).ThenInclude(c => c.PatientBundle).ThenInclude(b => b.PatientBundleItemTransfer)

                .Include(s => s.PatientBundleConsuming).ThenInclude(c => c.BundleItem).ThenInclude(i => i.Operation)

                .Include(s => s.PatientBundleItemTransferConsuming).ThenInclude(c => c.PatientBundleItemTransfer).ThenInclude(t => t.PatientBundle).ThenInclude(b => b.Bundle)
                .Include(s => s.PatientBundleItemTransferConsuming).ThenInclude(c => c.PatientBundleItemTransfer).ThenInclude(t => t.PatientBundle).ThenInclude(b => b.PatientBundlePayment)
                .Include(s => s.PatientBundleItemTransferConsuming).ThenInclude(c => c.PatientBundleItemTransfer).ThenInclude(t => t.PatientBundle).ThenInclude(b => b.PatientBundlePatientPackage)
                .Include(s => s.PatientBundleItemTransferConsuming).ThenInclude(c => c.PatientBundleItemTransfer).ThenInclude(t => t.PatientBundle).ThenInclude(b => b.ReturnedPatientBundle)
                .Include(s => s.PatientBundleItemTransferConsuming).ThenInclude(c => c.PatientBundleItemTransfer).ThenInclude(t => t.PatientBundle).ThenInclude(b => b.Patient)
                .Include(s => s.PatientBundleItemTransferConsuming).ThenInclude(c => c.PatientBundleItemTransfer).ThenInclude(t => t.BundleItem).ThenInclude(i => i.Operation);
                #endregion
        }

        private async Task PrepareSearchModel(OperationRecordSearchModel model, int clinicId, string clinicUserId)
        {
            // A user allowed to see all operations keeps the requested range, stretched to whole
            // days: a From at 14:30 becomes 00:00:00 and a To at 09:00 becomes 23:59:59 on the
            // same dates.
            if (await clinicUserService.CheckPermission(clinicUserId, clinicId, PartTypeEnum.AllOperations, PermissionTypeEnum.Show))
            {
                model.OperationDateFrom = model.OperationDateFrom.ChangeTime(0, 0, 0);
                model.OperationDateTo = model.OperationDateTo.ChangeTime(23, 59, 59);
            }
            else
            {
                // Without that permission and without a patient, any requested range is replaced
                // by the current UTC day. With a patient given, the requested dates are kept as
                // sent, with no whole-day widening.
                if (!model.PatientId.HasValue)
                {
                    model.OperationDateFrom = DateTime.UtcNow.ChangeTime(0, 0, 0);
                    model.OperationDateTo = DateTime.UtcNow.ChangeTime(23, 59, 59);
                }
            }
            //if doctor has no all show (_allPatients) fillter on his partients  
            var dotorId = await clinicUserService.GetRestrictedDoctorIdAsync(clinicUserId);
            // When the user maps to a restricted doctor, that doctor replaces any requested
            // DoctorId, unless the search targets one patient.
            if (dotorId != null)
            {
                if (!model.PatientId.HasValue)//if search on patients then remove doctor filter
                    model.DoctorId = dotorId;
            }
        }
        private IQueryable<OperationRecord> ApplyFilters(OperationRecordSearchModel model, int clinicId)
        {
            // Each criterion left null switches its condition off. A non-null but empty
            // OperationList or ClinicBranchList matches no records, because Contains on an empty
            // list is false. PatientMoneyTypeList is different: an empty list counts as no filter.
            return db.OperationRecords.Where(s => s.ClinicId == clinicId
            && (model.PatientId == null || s.PatientId == model.PatientId)
            && (model.DoctorId == null || s.DoctorId == model.DoctorId)
            && (model.OperationList == null || model.OperationList.Contains(s.OperationId))
            && (model.OperationCategoryList == null || (s.Operation.OperationCategory != null && s.Operation.OperationCategoryId != null && model.OperationCategoryList.Contains((int)s.Operation.OperationCategoryId)))
            && (string.IsNullOrEmpty(model.Notes) || (s.Notes != null && s.Notes.Contains(model.Notes)))
            && (model.OperationDateFrom == null || s.OperationDate >= model.OperationDateFrom)
            && (model.OperationDateTo == null || s.OperationDate <= model.OperationDateTo)
            && (model.IsDoctorCase == null || s.IsDoctorCase == model.IsDoctorCase)
            && (model.RelatedToTime == null || s.Operation.RelatedToTime == model.RelatedToTime)
            && (model.Code == null || s.Code == model.Code)
            && (model.ClinicBranchList == null || model.ClinicBranchList.Contains(s.ClinicBranchId))
            && (model.DifferentBranches == null || (model.DifferentBranches == true ? s.OperationRecordReceipt.Any(r => (r.PatientMoneyPackage != null && r.PatientMoneyPackage.ClinicBranchId != s.ClinicBranchId) || (r.PatientMoneyTransaction != null && r.PatientMoneyTransaction.ClinicBranchId != s.ClinicBranchId) || (r.PatientBundle != null && r.PatientBundle.ClinicBranchId != s.ClinicBranchId))
            : s.OperationRecordReceipt.All(r => (r.PatientMoneyPackage == null || r.PatientMoneyPackage.ClinicBranchId == s.ClinicBranchId) && (r.PatientMoneyTransaction == null || r.PatientMoneyTransaction.ClinicBranchId == s.ClinicBranchId) && (r.PatientBundle == null || r.PatientBundle.ClinicBranchId == s.ClinicBranchId))))
            && (model.PatientMoneyTypeList == null || model.PatientMoneyTypeList.Count == 0 ||
            s.OperationRecordReceipt.Any(r => (model.PatientMoneyTypeList.Contains(1) && r.PatientMoneyTransactionId != null)
            || (model.PatientMoneyTypeList.Contains(2) && r.PatientMoneyPackageId != null)
            || (model.PatientMoneyTypeList.Contains(3) && r.PatientBundleId != null)
            || (model.PatientMoneyTypeList.Contains(4) && r.PatientBundleItemTransferId != null)
            || (model.PatientMoneyTypeList.Contains(5) && r.ConvertBundleMoneyToCash))));
        }
    }
}
