/*
 * Supplies sales-bill queries for a clinic: a paged search with optional totals, a profit-and-loss
 * line listing, and a helper that adjusts a bill's company link from its patient. The search
 * builds one filtered query and reuses it for both the page of rows and the count-and-total pass.
 * It then attaches the clinic's exemption flag and the pharmacy and store counts. The report
 * resolves the clinic's pharmacy store through StockCommonService and joins bill items to their
 * bills and stock rows, giving one report line per sold item.
 */
using ClinicModel.BillingSection;
using ClinicModel.Common.Company;
using ClinicModel.StockTransactionSection.Sales;
using ClinicModel.StockTransactionSection.Stock;
using ClinicModel.StockTransactionSection.Stock.Barcode;
using HealthyPlusCommonHelper;
using HealthyPlusCore;
using HealthyPlusCore.Models;
using HealthyPlusModel;
using HealthyPlusModel.StockTransactionSection.Sales;
using HealthyPlusModel.StockTransactionSection.Stock;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Transactions;
namespace ClinicService.StockTransactionSection.Sales
{
    public partial class SalesBillService : BaseBusinessService<SalesBill, SalesBillViewModel>, ISalesBillService
    {
        /// <summary>
        /// Reads the bill's patient within the same clinic without tracking. When that patient has
        /// a company, the bill's CompanyId is cleared; when no patient matches or the patient has
        /// no company, the bill is left unchanged. Only the in-memory bill is modified, and nothing
        /// is saved here.
        /// </summary>
        private async Task LookUpCompanyForPatientAsync(SalesBill bill, int clinicId)
        {
            var linkedPatient = await db.Patients
                .AsNoTracking()
                .FirstOrDefaultAsync(p => p.PatientId == bill.PatientId
                                       && p.ClinicId == clinicId);

            if (linkedPatient?.CompanyId != null)
                bill.CompanyId = null;
        }
        public async Task<SearchResponseViewModel> SearchAsync(SalesBillSearchModel model, int clinicId, string clinicUserId)
        {
            IQueryable<SalesBill> items = db.SalesBills;
            // The same filtered query feeds both the page of rows and the totals below, so both
            // reflect identical filters.
            items = AddFilterConditions(model, items, clinicId);
            SearchResponseViewModel response = await items.GetResponseAsync(model, MaterializeSearchRows);

            // Counts and totals are computed only for load types up to 2; other load types return
            // the rows with AdditionalData and AdditionalData1 left unset.
            if (model.LoadType <= 2)
            {
                SearchResponseViewModel item = await items.GetCountAndTotalAsync(model, MaterializeCountAndTotalRows);
                response.AdditionalData = item?.ListData;
                response.AdditionalData1 = item?.ListData1;
            }
            var clinic = await db.Clinics.FirstOrDefaultAsync(c => c.ClinicId == clinicId);
            // A missing clinic and an unset exemption flag both yield false.
            response.AdditionalData3 = clinic != null ? clinic?.IsExemptWholesalerStore ?? false : false;
            response.AdditionalData4 = await new StockCommonService(clinicId, clinicUserId).GetPharmacyAndStoreCountAsync();

            return response;
        }
        public async Task<List<SalesBillItemLineReportModel>> GetSalesBillItemListForProfitLossReportAsync(SalesExportParamModel model)
        {
            DateTime fromDate = model.FromDate;
            DateTime toDate = model.ToDate;
            string keyWord = model.Keyword;
            // The keyword is matched against product name, batch number, bill number or quantity.
            // It is lowercased and stripped of whitespace, while only name and batch are lowercased.
            string keyWord2 = keyWord?.ToLower().RemoveWhiteSpaces();
            int clinicId = model.ClinicId;
            string clinicUserId = model.ClinicUserId;
            int? doctorId = model.DoctorId;
            // Restricts the report to the clinic's pharmacy store as resolved for this user.
            int? storeId = await new StockCommonService(clinicId, clinicUserId).GetPharmacyStoreIdAsync();

            // Keeps only non-cancelled, numbered, non-glean bills and non-deleted items whose bill
            // date falls in the range by calendar day, with both ends inclusive. A null keyword or
            // a null doctor skips that filter, while an empty keyword matches every row because
            // any text contains the empty string.
            var itemList = await (from item in db.SalesBillItems
                                  join bill in db.SalesBills on item.SalesBillId equals bill.SalesBillId
                                  join stock in db.Stocks on item.StockId equals stock.StockId
                                  where bill.ClinicId == clinicId &&
                                                         bill.StoreId == storeId &&
                                                         bill.IsCancel == false &&
                                                         !item.IsDeleted &&
                                                         bill.BillNo != null &&
                                                         bill.IsGleanOrder != true &&
                                                         bill.BillDate.Date >= fromDate.Date &&
                                                         bill.BillDate.Date <= toDate.Date &&
                                                         (keyWord == null || stock.ProductName.ToLower().Contains(keyWord2)
                                                             || stock.BatchNo.ToLower().Contains(keyWord2)
                                                             || bill.BillNo.ToString().Contains(keyWord2)
                                                             || item.Qty.ToString().Contains(keyWord2)) &&
                                                         (doctorId == null || bill.DoctorId == doctorId)
                                  select new SalesBillItemLineReportModel
                                  {
                                      ProductName = stock.ProductName,
                                      BatchNo = stock.BatchNo,
                                      ExpireDate = string.IsNullOrEmpty(item.ExpDate) ? stock.ExpDate.ToString() : item.ExpDate,
                                      Location = stock.Location.HasValue ? ((EnumVariables.Location)stock.Location).ToString() : "",
                                      SellingPrice = item.Price,
                                      ConversionQty = item.ConversionQty != 0 ? item.ConversionQty : 1,
                                      SellingQty = item.Qty,
                                      Discount = (float?)(item.Discount ?? 0) + (bill.Discount ?? 0) + item.ExtraDiscount,
                                      SellingVat = item.NetVat,
                                      PurchasePrice = item.PurchasePrice,
                                      PurchaseQty = item.ConversionQty != 0 ? item.Qty / item.ConversionQty : item.Qty,
                                      PurchaseVat = item.IsVatAdded ? (float?)stock.Vat : stock.NetVat,
                                      IsPurcaseVatAdded = item.IsVatAdded,
                                      Created = (DateTime)item.CreatedDate,
                                      BillDate = (DateTime)bill.BillDate,
                                      BillNo = (int)bill.BillNo
                                  }).OrderBy(x => x.Created).ToListAsync();

            return itemList;
        }
    }
}
