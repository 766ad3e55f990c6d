/*
 * Lists drug companies for the clinics related to the calling clinic user. GetAll first gets the
 * allowed clinic ids from GetRelatedClinic, then queries only companies whose ClinicId is among
 * them. It returns at most 500 rows as anonymous objects, and any failure is logged and returned
 * as null.
 */
using AutoMapper;
using Chronicle.Services;
using ClinicModel.DrugSection;
using HealthyPlusCommonHelper;
using HealthyPlusModel;
using HealthyPlusModel.DrugSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ClinicService.DrugSection
{
    public class DrugCompanyService : BaseBusinessService<DrugCompany, DrugCompanyViewModel>, IDrugCompanyService
    {
        public DrugCompanyService(HealthyPlusContext db,
                             IExternalApiLoggingService externalLogService,
                             IMapper mapper, IErrorLoggingService errorLogger,
                             IHttpContextAccessor httpContextAccessor) : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
        }
        public async Task<object> GetAll(int clinicId, string clinicUserId)
        {
            try
            {

                var relatedClinicIds = await GetRelatedClinic(clinicId, clinicUserId);
                // Ordering by CreatedDate before Take keeps the 500 newest companies, and
                // AsNoTracking fits because the rows are only read and projected to id, name, code
                // and clinic.
                var list = await db.DrugCompanies.Include(s => s.Clinic).Where(s=> relatedClinicIds.Contains(s.ClinicId)).OrderByDescending(s=>s.CreatedDate).Take(500).AsNoTracking().Select(s => new
                {
                    s.DrugCompanyId,
                    s.Name,
                    s.Code,
                    Clinic = new { ClinicId = s.Clinic.ClinicId, Name = s.Clinic.Name }
                }).ToListAsync();
                return list;
            }
            catch (Exception ex)
            {
                await LogError(ex, this.GetType().Name + "/GetAll");
                // Null signals an error, while no matching rows give an empty list.
                return null;
            }

        }
    }
}
