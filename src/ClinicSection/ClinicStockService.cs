/*
 * Lists the stocks a clinic user is assigned to, across the given clinic and every clinic linked
 * to that user. GetUserStocks first collects the linked clinic ids, then filters the user's
 * non-deleted stock assignments by those ids and returns anonymous objects with stock id, code,
 * name and branch.
 */
using AutoMapper;
using Chronicle.Services;
using HealthyPlusModel;
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.ClinicUserSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ClinicService.ClinicSection;

public class ClinicStockService : BaseService, IClinicStockService
{
    #region ctor
    public ClinicStockService(HealthyPlusContext db, IExternalApiLoggingService externalLogService,
        IMapper mapper, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor)
        : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
    {
    }
    #endregion

    public async Task<object> GetUserStocks(int clinicId, string clinicUserId)
    {
        var relatedClinicIds = await db.ClinicUserRelatedClinics
            .Where(c => c.ClinicUserId == clinicUserId && !c.IsDeleted && c.DeletedDate == null)
            .Select(c => c.ClinicId)
            .ToListAsync();

        // The current clinic is added so its stocks show even without a link row; Distinct drops
        // the repeat if it is already linked, so [3, 5] plus 3 stays [3, 5].
        relatedClinicIds.Add(clinicId);
        relatedClinicIds = relatedClinicIds.Distinct().ToList();

        var clinicStocks = await db.ClinicUserClinicStocks
            .Include(s => s.ClinicStock)
            .Where(s => relatedClinicIds.Contains(s.ClinicStock.ClinicId)
                && s.ClinicUserId == clinicUserId
                && s.IsDeleted == false)
            .Select(s => new
            {
                ClinicStockId = s.ClinicStockId,
                s.ClinicStock.Code,
                s.ClinicStock.Name,
                s.ClinicStock.ClinicBranchId
            }).ToListAsync();

        return clinicStocks;

    }
}
