using ClinicModel.FinancialSection.Doctor;
using ClinicModel.NavigationSection;
using ClinicModel.StockTransactionSection.Sales;
using ClinicModel.UserSection.Userrole;
using ClinicService.SpecializationSection.SpecialSpecializations;
using ClinicService.StockTransactionSection.Helper;
using ClinicService.StockTransactionSection.Print;
using ClinicService.UserSection.Userrole;
using HealthyPlusCommonHelper;
using HealthyPlusCommonHelper.Paging;
using HealthyPlusEnums;
using HealthyPlusModel.DrugSection;
using HealthyPlusModel.FinancialSection.Pharmacist;
using HealthyPlusModel.FinancialSection.Service;
using HealthyPlusModel.PatientSection;
using HealthyPlusModel.StockSection;
using HealthyPlusModel.StockTransactionSection.Sales;
using HealthyPlusModel.UserSection.Userrole;
using HealthyPlusPost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Http;
using Microsoft.IdentityModel.Tokens;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Chronicle;
using HealthyPlusCommonHelper.LogFactory;
using ClinicService.UserSection.SupportOperation;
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
        public async Task<object> GetViewModelByIdAsync(int? clinicId, int id)
        {
            try
            {
                // The clinic filter is part of the key: an id from another clinic returns null,
                // not that clinic's bill. A null clinicId only matches bills whose ClinicId is
                // also null.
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
                                      SalesBillItem = s.SalesBillItem.Select(m => dsq.SelectSalesBillItem(m)),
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
