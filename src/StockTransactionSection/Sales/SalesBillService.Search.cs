/*
 * Returns one page of a clinic's sales bills that match a search model, together with the number
 * of all matching bills. The filtered query comes from BuildSearchQuery. It is counted first, then
 * shaped into rows carrying patient, doctor, stock, receipt and money totals, and then skipped and
 * taken.
 */
using ClinicModel.StockTransactionSection.Sales;
using HealthyPlusCore.Models;
using HealthyPlusModel;
using Microsoft.AspNetCore.Http;
using System;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using HealthyPlusModel.StockTransactionSection.Sales;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Infrastructure;
using System.Linq.Expressions;
using HealthyPlusCommonHelper;
using ClinicModel.ClinicSection;

namespace ClinicService.StockTransactionSection.Sales
{
    public partial class SalesBillService : BaseBusinessService<
        SalesBill, SalesBillViewModel>, ISalesBillService
    {

        public async Task<SearchResponseViewModel> Search(SalesBillSearchModel model, int clinicId, string clinicUserId)
        {
            try
            {
                // Count and page both use this one query, so they always apply the same filters.
                IQueryable<SalesBill> query = await this.BuildSearchQuery(model, clinicId, clinicUserId);

                // Total is counted before Skip and Take, so it covers every matching bill, not
                // just the returned page.
                SearchResponseViewModel response = new SearchResponseViewModel()
                {
                    Total = await query.CountAsync()
                };

                // Each returned line costs Count times (ItemPrice minus ItemDiscount). NetTotal is
                // the sum of these costs over sold lines, minus the same sum over returned lines.
                // The cast to decimal? lets a bill with no returns sum to null, and ?? then turns
                // that null into zero. For example, sold 3*(10-1)=27 and returned 1*(10-1)=9 give
                // a NetTotal of 18. TotalReturn stays null when nothing was returned.
                response.Data = await query
                    .Select(s => new
                    {
                        SalesBillId = s.SalesBillId,
                        PatientId = s.PatientId,
                        DoctorId=s.DoctorId,
                        ClinicStockId=s.ClinicStockId,
                        StockCode=s.ClinicStock.Code,
                        StockName=s.ClinicStock.Name,
                        Notes=s.Notes,
                        Code=s.Code,
                        ReleaseDate=s.ReleaseDate,
                        PatientCode=s.Patient.Code,
                        PatientName=s.Patient.FullName,
                        TotalPaid=s.SalesBillReceipt.Sum(s=>s.Paid),
                        DoctorName=(s.Doctor==null)? null:s.Doctor.Name,
                        TotalReturn=s.ReturnedSalesBill.SelectMany(r=>r.ReturnedSalesBillItem)
                        .Sum(ri=>(decimal?)(ri.Count*(ri.SalesBillItem.ItemPrice-
                        ri.SalesBillItem.ItemDiscount))),
                        NetTotal=s.SalesBillItem.Sum(i=>(i.Count*(i.ItemPrice-i.ItemDiscount)))-
                        (float)(s.ReturnedSalesBill.SelectMany(r=>r.ReturnedSalesBillItem)
                        .Sum(ri=>(decimal?)(ri.Count*(ri.SalesBillItem.ItemPrice-
                        ri.SalesBillItem.ItemDiscount)))??0),
                        Receipt=s.SalesBillReceipt.Select(r=>new
                        {
                            SalesBillReceiptId=r.SalesBillReceiptId,
                            PatientMoneyTransactionId=r.PatientMoneyTransactionId,
                            PatientMoneyPackageId=r.PatientMoneyPackageId,
                            Paid=r.Paid
                        }),
                        Total=s.Total,
                        Discount=s.Discount,
                        IsPaid=s.IsPaid,
                    })
                    .Skip(model.Skip)
                    .Take(model.Take)
                    .ToListAsync();

                return response;
            }
            catch (Exception exception)
            {
                // The failure is logged together with the search model and is not rethrown.
                await LogError(exception, model);
            }
            // This is reached only after an exception, so callers must handle a null response.
            return null;
        }
    }
}
