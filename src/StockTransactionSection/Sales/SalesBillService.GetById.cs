/*
 * Loads one sales bill for display as an anonymous object. The object holds the bill's own fields,
 * the patient's full name and company id, each item shaped by salesBillHelper.SelectSalesBillItem,
 * and the release date, total, notes, code and id of each returned bill linked to it. The clinic
 * and id filter runs before the projection, and FirstOrDefaultAsync takes at most one row.
 * SalesBillItem_Delete is always 0, PatientObj is always an empty list and FinalTotal is always an
 * empty object.
 */
using ClinicModel.StockTransactionSection.Sales;
using ClinicService.StockTransactionSection.Helper;
using HealthyPlusCommonHelper;
using HealthyPlusModel.DrugSection;
using HealthyPlusModel.PatientSection;
using HealthyPlusModel.StockTransactionSection.Sales;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Http;
using Microsoft.IdentityModel.Tokens;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using ClinicModel.DrugSection;
using ClinicService.DrugSection;
using Microsoft.Extensions.Configuration;

namespace ClinicService.StockTransactionSection.Sales
{
    public partial class SalesBillService : BaseBusinessService<SalesBill, SalesBillViewModel>, ISalesBillService
    {
        /// <summary>
        /// Returns an anonymous projection rather than SalesBillViewModel, so callers can only read
        /// it as object or serialize it. Yields null both when no bill matches the clinic and id
        /// and when the query throws.
        /// </summary>
        public new async Task<object?> GetById(int id, int clinicId, string clinicUserId)
        {
            // The method is declared with new, so it hides the base class GetById rather than
            // overriding it. A call made through a BaseBusinessService-typed reference runs the
            // base method, not this one.
            try
            {
                // The clinic filter is part of the key: an id from another clinic returns null,
                // not that clinic's bill.
                var data = await db.SalesBills
                                  .Where(s => s.ClinicId == clinicId && s.SalesBillId == id)
                                  .Include(s => s.Patient)
                                  .Include(s => s.ReturnedSalesBill)
                                  .Include(s => s.SalesBillItem)
                                      .ThenInclude(x => x.ReturnedSalesBillItem)
                                  .Include(s => s.SalesBillItem)
                                      .ThenInclude(x => x.Drug)
                                          .ThenInclude(x => x.DrugUnit)
                                              .ThenInclude(x => x.Unit)
                                  .Select(s => new
                                  {
                                      s.SalesBillId,
                                      s.ClinicStockId,
                                      s.ClinicBranchId,
                                      s.PatientId,
                                      s.DoctorId,
                                      s.ReleaseDate,
                                      s.DueDate,
                                      s.Notes,
                                      s.Total,
                                      s.Discount,
                                      s.Code,
                                      s.CompanyId,
                                      PatientCompanyId = s.Patient.CompanyId,
                                      SalesBillItem_Delete = 0,
                                      SalesBillItem = s.SalesBillItem.Select(m => salesBillHelper.SelectSalesBillItem(m)),
                                      Patient = s.Patient.FullName,
                                      ReturnedSalesBill = s.ReturnedSalesBill.Select(x => new
                                      {
                                          x.ReleaseDate,
                                          x.Total,
                                          x.Notes,
                                          x.Code,
                                          x.ReturnedSalesBillId
                                      }),
                                      PatientObj = new List<object>(),
                                      FinalTotal = new { }
                                  })
                                  .FirstOrDefaultAsync();

                // A serializer reading this object takes its property names from the projection
                // above, so renaming a property changes the output that callers read.
                return data;
            }
            catch (Exception e)
            {
                // Logs with the bill id so a failed load can be traced; the exception is not
                // rethrown.
                await LogError(e, id);

                return null;
            }
        }
    }
}
