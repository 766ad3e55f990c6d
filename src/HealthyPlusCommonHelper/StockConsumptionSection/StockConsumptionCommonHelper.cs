using Chronicle.Services;
using ClinicModel.StockTransactionSection;
using HealthyPlusCore.Models;
using HealthyPlusCore.Models.StockTransactionSection;
using HealthyPlusModel;
using HealthyPlusModel.OperationRecordSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace HealthyPlusCommonHelper.StockConsumptionSection
{
    public class StockConsumptionCommonHelper : BaseCommonHelper, IStockConsumptionCommonHelper
    {
        public StockConsumptionCommonHelper(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor)
            : base(db, externalLogService, errorLogger, httpContextAccessor)
        {
        }

        /// <summary>
        /// The clinic's treatment-record drugs in the given branches, operation categories, drugs
        /// and dates (an empty filter is no filter), newest first.
        /// </summary>
        public IQueryable<OperationRecordDrug> GenerateQuery(StockConsumptionSearchModel model, int clinicId)
        {
            // A null or empty DrugList means every drug. An empty ClinicBranchList or
            // OperationCategoryList matches nothing. Records whose operation has no category never
            // pass a category filter.
            return db.OperationRecordDrugs.Where(d => d.ClinicId == clinicId
                    && (model.ClinicBranchList == null || model.ClinicBranchList.Contains(d.OperationRecord.ClinicBranchId))
                    && (model.OperationCategoryList == null || (d.OperationRecord.Operation.OperationCategoryId != null
                        && model.OperationCategoryList.Contains(d.OperationRecord.Operation.OperationCategoryId.Value)))
                    && (model.DrugList == null || model.DrugList.Count == 0 || model.DrugList.Contains(d.DrugId))
                    && (model.DateFrom == null || d.OperationRecord.OperationDate >= model.DateFrom)
                    && (model.DateTo == null || d.OperationRecord.OperationDate <= model.DateTo))
                .AsNoTracking()
                .OrderByDescending(d => d.OperationRecord.OperationDate);
        }

        /// <summary>
        /// The treatment-record drugs and, unless operation categories are asked for, the drugs sold
        /// on sales bills (net of their returns), newest first.
        /// </summary>
        public async Task<List<StockConsumptionRow>> GetAllRows(StockConsumptionSearchModel model, int clinicId)
        {
            var rows = await Rows(GenerateQuery(model, clinicId));
            // Sales bills have no operation category, so any category list, even an empty one,
            // leaves them out.
            if (model.OperationCategoryList == null)
            {
                rows.AddRange(await SalesRows(model, clinicId));
            }
            // The two sources are sorted separately, so the merged list is sorted again.
            return rows.OrderByDescending(r => r.OperationDate).ToList();
        }

        public async Task<SearchResponseViewModel> Search(StockConsumptionSearchModel model, int clinicId)
        {
            // Paging happens in memory after loading both sources, and Total counts every row.
            var rows = await GetAllRows(model, clinicId);
            return new SearchResponseViewModel
            {
                Total = rows.Count,
                Data = rows.Skip(model.Skip).Take(model.Take).ToList()
            };
        }

        private async Task<List<StockConsumptionRow>> SalesRows(StockConsumptionSearchModel model, int clinicId)
        {
            // Count is net of returns, and CostInStore uses the same net count. For example, 5
            // sold and 2 returned give 3 × unit cost.
            var rows = await db.SalesBillItems.AsNoTracking()
                .Where(i => i.ClinicId == clinicId
                    && (model.ClinicBranchList == null || model.ClinicBranchList.Contains(i.SalesBill.ClinicBranchId))
                    && (model.DrugList == null || model.DrugList.Count == 0 || model.DrugList.Contains(i.DrugId))
                    && (model.DateFrom == null || i.SalesBill.ReleaseDate >= model.DateFrom)
                    && (model.DateTo == null || i.SalesBill.ReleaseDate <= model.DateTo))
                .Select(i => new StockConsumptionRow
                {
                    SourceType = StockConsumptionSourceType.SalesBill,
                    DrugId = i.DrugId,
                    DrugName = i.Drug.Name,
                    DrugCompany = i.Drug.DrugCompany == null ? null : i.Drug.DrugCompany.Name,
                    UnitName = i.DrugUnit.Unit.Name,
                    Count = i.Count - i.ReturnedSalesBillItem.Sum(r => r.Count),
                    PatientName = i.SalesBill.Patient.FullName,
                    DoctorName = i.SalesBill.Doctor == null ? null : i.SalesBill.Doctor.Name,
                    OperationDate = i.SalesBill.ReleaseDate,
                    CostInStore = i.DrugUnit.Cost * (decimal)(i.Count - i.ReturnedSalesBillItem.Sum(r => r.Count))
                }).ToListAsync();
            // Fully returned items (net count 0 or less) are dropped.
            rows = rows.Where(r => r.Count > 0).ToList();
            // The time text is built in memory after loading. Sales rows leave OperationName
            // unset.
            rows.ForEach(r => r.OperationTime = r.OperationDate.ToString("HH:mm"));
            return rows;
        }

        private async Task<List<StockConsumptionRow>> Rows(IQueryable<OperationRecordDrug> query)
        {
            // A left join, so records with no matching doctor still appear with a null DoctorName.
            var rows = await (from d in query
                              join doctor in db.Doctors on d.OperationRecord.DoctorId equals doctor.DoctorId into doctors
                              from doctor in doctors.DefaultIfEmpty()
                              select new StockConsumptionRow
                              {
                                  SourceType = StockConsumptionSourceType.OperationRecord,
                                  DrugId = d.DrugId,
                                  DrugName = d.Drug.Name,
                                  DrugCompany = d.Drug.DrugCompany == null ? null : d.Drug.DrugCompany.Name,
                                  UnitName = d.DrugUnit.Unit.Name,
                                  Count = d.Count,
                                  PatientName = d.OperationRecord.Patient.FullName,
                                  DoctorName = doctor == null ? null : doctor.Name,
                                  OperationName = d.OperationRecord.Operation.Name,
                                  OperationDate = d.OperationRecord.OperationDate,
                                  CostInStore = d.DrugUnit.Cost * (decimal)d.Count
                              }).ToListAsync();
            rows.ForEach(r => r.OperationTime = r.OperationDate.ToString("HH:mm"));
            return rows;
        }
    }
}
