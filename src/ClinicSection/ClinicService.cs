/*
 * Reads clinic records through the context passed to BaseService: GetById loads one clinic with
 * its group and maps it to a view model, and GetConfig returns every config row of a clinic as
 * anonymous objects.
 */
using AutoMapper;
using Chronicle.Services;
using HealthyPlusCore.Models;
using HealthyPlusCore.Models.ClinicSection;
using HealthyPlusModel;
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.ClinicUserSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ClinicService.ClinicSection;

public class ClinicService : BaseService, IClinicService
{
    public ClinicService(HealthyPlusContext db, IExternalApiLoggingService externalLogService,
        IMapper mapper, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor)
        : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
    {
    }

    public async Task<ClinicViewModel> GetById(int clinicId)
    {
        var clinic = await db.Clinics
                .Include(s => s.ClinicGroup)
                .FirstOrDefaultAsync(s => s.ClinicId == clinicId);
        // An unknown id returns null instead of throwing, so callers must check the result.
        if (clinic == null)
        {
            return null;
        }

        var vm = Mapper.Map<ClinicViewModel>(clinic);
        // The group name is set after mapping; a clinic without a group gets null here.
        vm.ClinicGroup = clinic.ClinicGroup?.Name;
        return vm;
    }

    public async Task<object> GetConfig(int clinicId)
    {
        // An unknown clinic gives an empty list, not null.
        var result = await db.ClinicConfigs
            .Where(s => s.ClinicId == clinicId)
            .Select(s => new
            {
                s.ConfigJson,
                s.ConfigId
            })
            .ToListAsync();
        return result;
    }
}
